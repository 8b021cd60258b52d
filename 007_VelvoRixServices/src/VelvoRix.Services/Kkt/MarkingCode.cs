using System.Linq;

namespace VelvoRix.Services.Kkt;

/// <summary>Разобранный код маркировки (ЧЗ).</summary>
public sealed record MarkingCode(string Raw, string Gtin, string Serial);

/// <summary>
/// Разбор кодов маркировки: <c>01</c> + GTIN + <c>21</c> + серийный номер, дальше хвосты следующих AI. GS при чтении
/// может теряться, поэтому код без него собирается заново — граница серийного номера и следующих AI находится по хвосту
/// (<c>91</c> + 4 символа и <c>92</c> + 44 символа или <c>93</c> + 4 символа).
/// </summary>
public static class MarkingCodes
{
    /// <summary>Групповой разделитель AI: ASCII 29.</summary>
    public const char Gs = '\u001D';

    /// <summary>
    /// Разбор кода, как его даёт сканер — или <c>null</c>, если это не код маркировки.
    /// <para>
    /// Сканеры передают GS по-разному: символом ASCII 29, текстом <c>&lt;GS&gt;</c>, <c>^]</c>, <c>\u001d</c> или
    /// <c>\x1d</c>; в начале может стоять префикс <c>]d2</c> или <c>]C1</c>, в конце — <c>CR LF</c>. Нормализуем всё разом
    /// и дальше говорим как с настоящим GS.
    /// </para>
    /// </summary>
    public static MarkingCode? Parse(string? scanned)
    {
        if (string.IsNullOrWhiteSpace(scanned)) return null;

        var s = scanned.Trim()
            .Replace("<GS>", $"{Gs}").Replace("^]", $"{Gs}")
            .Replace("\\u001d", $"{Gs}").Replace("\\x1d", $"{Gs}");
        if (s.StartsWith("]d2", StringComparison.Ordinal) || s.StartsWith("]C1", StringComparison.Ordinal)) s = s[3..];
        s = s.TrimStart(Gs).TrimEnd('\r', '\n');

        // «01» + 14 цифр, «21» + хвост.
        if (s.Length < 18 || !s.StartsWith("01", StringComparison.Ordinal) || !s.Substring(2, 14).All(char.IsAsciiDigit) ||
            s[16..18] != "21")
            return null;
        var gtin = s.Substring(2, 14);
        var rest = s[18..];

        var gs = rest.IndexOf(Gs);
        string serial;
        if (gs >= 0)
        {
            serial = rest[..gs];
        }
        else
        {
            var tail = FindTail(rest);
            serial = tail >= 0 ? rest[..tail] : rest;
            if (tail >= 0) s = Rejoin(gtin, serial, rest[tail..]);
        }

        return serial.Length == 0 ? null : new MarkingCode(s, gtin, serial);
    }

    /// <summary>
    /// Граница серийного номера, когда сам GS пропал при чтении: в конце стоит хвост <c>91</c>+4+<c>92</c>+44
    /// (52 символа) или <c>93</c>+4 (6 символов). <c>-1</c> — такого хвоста нет, серийный номер дошёл до самого конца.
    /// </summary>
    private static int FindTail(string rest)
    {
        if (rest.Length >= 52 && rest.Substring(rest.Length - 52, 2) == "91" &&
            rest.Substring(rest.Length - 46, 2) == "92")
            return rest.Length - 52;
        if (rest.Length >= 6 && rest.Substring(rest.Length - 6, 2) == "93") return rest.Length - 6;
        return -1;
    }

    /// <summary>Собираем код обратно: GS после серийного номера и, если хвост начинается с AI 91, ещё один перед AI 92.</summary>
    private static string Rejoin(string gtin, string serial, string tail)
    {
        var head = $"01{gtin}21{serial}{Gs}";
        if (!tail.StartsWith("91", StringComparison.Ordinal)) return head + tail;
        return head + tail[..6] + Gs + tail[6..];
    }

    /// <summary>Ключ сверки по GTIN и серийному номеру: сырая строка одного и того же кода может отличаться.</summary>
    public static string Key(MarkingCode code) => $"{code.Gtin}|{code.Serial}";
}
