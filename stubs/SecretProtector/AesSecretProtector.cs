// Замена DpapiSecretProtector вне Windows (DPAPI есть только там): секрет шифруется AES-GCM ключом,
// заданным при создании. Значение с префиксом "aes1:"; чужой формат, чужой ключ или порча — не читается (null).
using System.Security.Cryptography;
using System.Text;
using VelvoRix.Services.Suppliers;

namespace SecretProtector;

public sealed class AesSecretProtector(byte[] key) : ISecretProtector
{
    private const string Prefix = "aes1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Со случайным ключом: прочитать значение может только этот же экземпляр, как DPAPI — только тот же пользователь.</summary>
    public AesSecretProtector() : this(RandomNumberGenerator.GetBytes(32)) { }

    public string Protect(string secret)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(secret);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string? Unprotect(string stored)
    {
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            var data = Convert.FromBase64String(stored[Prefix.Length..]);
            if (data.Length < NonceSize + TagSize) return null;
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
