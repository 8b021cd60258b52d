using System.Security.Cryptography;

namespace VelvoRix.Services.Updates;

/// <summary>
/// Подпись выкладки обновлений (VERSIONING.md → «Сайт обновлений → подпись выкладки»):
/// ECDSA P-256/SHA-256 по <c>releases.win.json</c>, рядом лежит <c>releases.win.json.sig</c> —
/// base64 подписанных байт, в строку. Закрытый ключ — у заказчика.
/// </summary>
public static class UpdateSignature
{
    /// <summary>Список версий в канале.</summary>
    public const string FeedFile = "releases.win.json";

    public const string Suffix = ".sig";

    /// <summary>Подпись сходится только с тем списком, который подписали этим ключом.</summary>
    public static bool Verify(ReadOnlySpan<byte> data, string? signature, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return false;                                   // битая подпись — как отсутствующая
        }
    }
}
