/*
 * Extracts page text from a PDF without a PDF library. It reads the bytes as Latin-1, so each byte
 * maps to one char, and indexes every "n 0 obj … endobj" by its number. FlateDecode streams are
 * inflated, and each font gets a glyph-to-text map built from its ToUnicode CMap. Each page's
 * content stream is then walked: only four-hex-digit glyph strings shown with Tj are decoded, a
 * change of the Tm y value starts a new line, and glyphs missing from the map come out as "?".
 * Pages are returned in ascending object-number order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace VelvoRix.Tests.Print;

/// <summary>
/// Текст страниц PDF, как его видит читалка: объекты файла, сжатые потоки, шрифты Type0 с картой ToUnicode,
/// строки <c>&lt;…&gt; Tj</c> содержимого страницы (новая строка — там, где меняется высота). Без сторонних пакетов.
/// </summary>
internal static partial class PdfText
{
    public static List<string> Pages(byte[] pdf)
    {
        var file = Encoding.Latin1.GetString(pdf);
        var objects = Obj().Matches(file).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        string Stream(string id)
        {
            var body = objects[id];
            // Adding 6 skips the keyword; the next line adds one more for LF or two for CRLF.
            var start = body.IndexOf("stream", StringComparison.Ordinal) + 6;
            start += body[start] == '\r' ? 2 : 1;
            // The data runs to the last endstream in the object.
            var raw = Encoding.Latin1.GetBytes(body[start..body.LastIndexOf("endstream", StringComparison.Ordinal)]);
            if (!body.Contains("/FlateDecode")) return Encoding.Latin1.GetString(raw);
            using var z = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
            using var text = new StreamReader(z, Encoding.Latin1);
            return text.ReadToEnd();
        }

        // Шрифт страницы → его карта «глиф → знаки».
        var maps = new Dictionary<string, Dictionary<int, string>>();
        // Only the first object seen for a font name is mapped; later references with the same
        // name are skipped.
        foreach (Match font in FontRef().Matches(file))
        {
            if (maps.ContainsKey(font.Groups[1].Value) || !objects.TryGetValue(font.Groups[2].Value, out var dict)
                || ToUnicode().Match(dict) is not { Success: true } cmap) continue;
            var map = maps[font.Groups[1].Value] = [];
            var c = Stream(cmap.Groups[1].Value);
            // A bfrange line maps glyphs g..e to consecutive code points starting at u: for
            // example <0003> <0005> <0041> gives 3→A, 4→B and 5→C.
            foreach (Match m in Range().Matches(c))
                for (int g = Hex(m.Groups[1].Value), e = Hex(m.Groups[2].Value), u = Hex(m.Groups[3].Value); g <= e; g++, u++)
                    map[g] = char.ConvertFromUtf32(u);
            // A bfchar target is UTF-16BE hex and may decode to more than one char.
            foreach (Match m in Char().Matches(c))
                map[Hex(m.Groups[1].Value)] = Encoding.BigEndianUnicode.GetString(Convert.FromHexString(m.Groups[2].Value));
        }

        var pages = new List<string>();
        // Matches /Type /Page but not /Pages, sorted numerically by object number, which these
        // tests take as the page order.
        foreach (var page in objects.Where(o => PageType().IsMatch(o.Value)).OrderBy(o => int.Parse(o.Key)))
        {
            var text = new StringBuilder();
            Dictionary<int, string> map = [];
            string? y = null;
            // Only the first /Contents reference of a page is read.
            foreach (Match op in Op().Matches(Stream(Contents().Match(page.Value).Groups[1].Value)))
            {
                // Tf switches the active map; an unknown font name gives an empty map, so its
                // glyphs print as "?".
                if (op.Groups[1].Success) map = maps.GetValueOrDefault(op.Groups[1].Value, []);
                else if (op.Groups[2].Success && op.Groups[2].Value != y)
                {
                    // The first Tm only records y; each later change of y adds a newline before
                    // the next text.
                    if (y != null) text.Append('\n');
                    y = op.Groups[2].Value;
                }
                else if (op.Groups[3].Success)
                    for (var i = 0; i + 4 <= op.Groups[3].Length; i += 4)
                        text.Append(map.GetValueOrDefault(Hex(op.Groups[3].Value.Substring(i, 4)), "?"));
            }
            pages.Add(text.ToString());
        }
        return pages;
    }

    private static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber);

    [GeneratedRegex(@"(\d+) 0 obj\b(.*?)\bendobj", RegexOptions.Singleline)] private static partial Regex Obj();
    [GeneratedRegex(@"/(F\d+) (\d+) 0 R")] private static partial Regex FontRef();
    [GeneratedRegex(@"/ToUnicode (\d+) 0 R")] private static partial Regex ToUnicode();
    [GeneratedRegex(@"<([0-9A-F]{4})> <([0-9A-F]{4})> <([0-9A-F]{4})>")] private static partial Regex Range();
    [GeneratedRegex(@"^<([0-9A-F]{4})> <([0-9A-F]+)>$", RegexOptions.Multiline)] private static partial Regex Char();
    [GeneratedRegex(@"/Type /Page\b(?!s)")] private static partial Regex PageType();
    [GeneratedRegex(@"/Contents (\d+) 0 R")] private static partial Regex Contents();
    /// <summary>
    /// Group 1 is the font name in Tf, group 2 the sixth Tm operand (the y coordinate), and group 3
    /// the hex string of Tj.
    /// </summary>
    [GeneratedRegex(@"/(F\d+) [\d.]+ Tf|[-\d.]+ [-\d.]+ [-\d.]+ [-\d.]+ [-\d.]+ ([-\d.]+) Tm|<([0-9A-F]*)> Tj")] private static partial Regex Op();
}
