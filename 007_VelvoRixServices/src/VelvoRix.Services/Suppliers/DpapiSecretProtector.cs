using System.Security.Cryptography;
using System.Text;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Защита секретов через Windows DPAPI: ключ привязан к учётной записи Windows — другой
/// пользователь не расшифрует. Значение помечается префиксом "dpapi1:", чужой формат
/// не читается.
/// Платформенный: только Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = "VelvoRix.SupplierApi"u8.ToArray();

    // до переименования приложения энтропия была "AutoService.SupplierApi": значения, защищённые ею,
    // тоже читаются
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("AutoService.SupplierApi");

    private const string Prefix = "dpapi1:";

    public string Protect(string secret)
    {
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    public string? Unprotect(string stored)
    {
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            return null; // не наш формат — не прочитать
        try
        {
            byte[] cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            byte[][] entropies = [Entropy, LegacyEntropy];
            foreach (var e in entropies)
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, e, DataProtectionScope.CurrentUser)); }
                catch (CryptographicException) { } // не та энтропия/учётная запись — пробуем следующую
            return null;
        }
        catch (FormatException)
        {
            return null; // битый base64 после префикса (мусор, обрывок) — как не расшифрован
        }
    }
}
