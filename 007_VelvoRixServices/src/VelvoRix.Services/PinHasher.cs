/*
 * Hashes numeric PINs with PBKDF2-SHA256 and a random 16-byte salt. The iteration count, salt and
 * hash are stored together in one "$"-separated string. Verify parses that string and re-derives
 * with the stored parameters, so older hashes still verify if the constants change.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelvoRix.Services;

/// <summary>Хэширование PIN‑кода: PBKDF2 + соль, без сторонних пакетов.</summary>
public static class PinHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    /// <summary>
    /// Accepts 4 to 8 ASCII digits: "0420" passes, while "12a4", "123" and null fail.
    /// </summary>
    public static bool IsValidFormat(string pin) =>
        pin is { Length: >= 4 and <= 8 } && pin.All(char.IsAsciiDigit);

    public static string Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        // The result looks like "pbkdf2$100000$salt$hash": 24 Base64 characters of salt, then 44
        // of hash.
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string pin, string stored)
    {
        // A null stored value gives null parts, so the check below returns false.
        var parts = stored?.Split('$');
        if (parts is null || parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations)
            // Испорченный хэш в базе не должен ронять вход: PIN просто не подойдёт.
            // Число итераций ограничено, чтобы огромное значение не подвесило вход.
            || iterations is < 1000 or > 10_000_000)
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException) { return false; }
        if (salt.Length == 0 || expected.Length is 0 or > 64) return false;

        // The derived length matches the stored hash, up to 64 bytes.
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        // Compares every byte whatever the first difference is, so timing does not show how much
        // matched.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
