using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

namespace VelvoRix.Licensing;

/// <summary>
/// Код компьютера — по нему ключ держится только на этом компьютере. Считается из машинного GUID Windows
/// (<c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>) через SHA-256, печатается как XXXX-XXXX-XXXX-XXXX.
/// На другом компьютере код другой — ключ не перенесётся. Если GUID не удалось прочитать, берём имя машины.
/// </summary>
public static class PcCode
{
    /// <summary>Очищенный от похожих символов алфавит (без I, L, O и U).</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Код этого компьютера.</summary>
    public static string OfThisComputer() => Of(MachineId() ?? Environment.MachineName);

    /// <summary>Код компьютера по идентификатору машины. Детерминированный.</summary>
    public static string Of(string machineId)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("VelvoRix|" + machineId.Trim().ToUpperInvariant()));

        // 10 байт хэша → 16 символов по 5 бит, через каждые 4 символа дефис.
        var builder = new StringBuilder(19);
        int bits = 0, value = 0;
        for (int i = 0; i < 10; i++)
        {
            value = value << 8 | hash[i];
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                if (builder.Length is 4 or 9 or 14)
                {
                    builder.Append('-');
                }

                builder.Append(Alphabet[(value >> bits) & 0x1F]);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Код компьютера в каноническом виде XXXX-XXXX-XXXX-XXXX. Пробелы и дефисы уходят, I и L читаются как 1,
    /// O — как 0; неизвестный символ или неверная длина — <c>null</c>.
    /// </summary>
    public static string? Normalize(string? text)
    {
        var cleaned = new StringBuilder(16);
        string letters = (text ?? "").ToUpperInvariant();
        for (int i = 0; i < letters.Length; i++)
        {
            char ch = letters[i];
            if (ch == '-' || char.IsWhiteSpace(ch))
            {
                continue;
            }

            char ax = ch switch { 'I' or 'L' => '1', 'O' => '0', _ => ch };   // путают: 1/I/L и 0/O
            if (!Alphabet.Contains(ax))
            {
                return null;
            }

            cleaned.Append(ax);
        }

        return cleaned.Length != 16
            ? null
            : $"{cleaned.ToString(0, 4)}-{cleaned.ToString(4, 4)}-{cleaned.ToString(8, 4)}-{cleaned.ToString(12, 4)}";
    }

    /// <summary>Идентификатор машины; <c>null</c>, если прочитать его не удалось (не Windows, права, реестр).</summary>
    private static string? MachineId()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string is { Length: > 0 } guid ? guid : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }
}
