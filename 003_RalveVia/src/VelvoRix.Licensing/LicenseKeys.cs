using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Licensing;

/// <summary>
/// Чтение ключа лицензии из письма продавца. Ключ — две части через точку: сведения ключа
/// (<see cref="LicenseKey"/> в JSON) и подпись продавца к ним (ECDSA P-256, SHA-256), обе в base64url.
/// Подпись проверяется открытым ключом продавца, который держит программа; закрытый — только у продавца.
/// </summary>
public static class LicenseKeys
{
    /// <summary>Открытый ключ продавца (SubjectPublicKeyInfo).</summary>
    private const string VendorKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEp45saW4EyslFsUIaHcvbJXCnGLUy" +
        "vPq8g3vXXumrRgLEqziy1szD6bFqdD6BwjQEzR2knHB9W0bWy/Z09abakQ==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Ключ из текста; пробелы и переносы строк, которые добавляет почта, не мешают.
    /// </summary>
    /// <exception cref="LicenseException">Это не ключ, подпись не сходится или ключ не читается.</exception>
    public static LicenseKey Read(string text)
    {
        string plain = new((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (plain.Length == 0)
        {
            throw new LicenseException("Ключ пустой.");
        }

        if (plain.Split('.') is not [var body, var sign]
            || Decode(body) is not { Length: > 0 } data || Decode(sign) is not { Length: > 0 } signature)
        {
            throw new LicenseException("Это не ключ лицензии — скопируйте ключ из письма целиком.");
        }

        using var vendor = ECDsa.Create();
        vendor.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorKey), out _);
        if (!vendor.VerifyData(data, signature, HashAlgorithmName.SHA256))
        {
            throw new LicenseException("Ключ не подписан продавцом — он испорчен при копировании или подделан.");
        }

        try
        {
            return JsonSerializer.Deserialize<LicenseKey>(data, Json)
                ?? throw new LicenseException("Ключ пустой.");
        }
        catch (JsonException)
        {
            throw new LicenseException("Ключ этой версией программы не читается — обновите программу.");
        }
    }

    private static byte[]? Decode(string part)
    {
        string base64 = part.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
