// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>
/// Шрифты форм. Порядок поиска семейства: зарегистрированные файлы, затем шрифты системы с тем же именем,
/// затем Liberation Sans (метрики Arial) из пакета Debian fonts-liberation — так Arial находится и на Linux.
/// Знаки, которых в шрифте нет (₽ в Liberation Sans), берутся из системного шрифта, где они есть.
/// </summary>
public static class FontManager
{
    /// <summary>Папка пакета fonts-liberation.</summary>
    internal const string LiberationFolder = "/usr/share/fonts/truetype/liberation";

    private static readonly List<SKTypeface> Registered = [];
    private static readonly Dictionary<(string, bool), SKTypeface> Faces = [];
    private static readonly Dictionary<(int, bool), SKTypeface?> ByChar = [];
    private static readonly Dictionary<(SKTypeface, float), SKFont> Fonts = [];

    public static void RegisterFontFromFile(string path)
    {
        var face = SKTypeface.FromFile(path) ?? throw new ArgumentException($"Не удалось прочитать шрифт {path}", nameof(path));
        lock (Registered)
        {
            Registered.Add(face);
            Faces.Clear();
        }
    }

    internal static SKFont Font(string family, int weight, float size)
    {
        lock (Registered)
        {
            var face = Face(family, weight >= 600);
            if (!Fonts.TryGetValue((face, size), out var font))
                Fonts[(face, size)] = font = new SKFont(face, size) { Edging = SKFontEdging.Antialias, Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
            return font;
        }
    }

    /// <summary>Шрифт того же размера, в котором есть знак <paramref name="codepoint"/>; null — такого нет.</summary>
    internal static SKFont? ForChar(SKFont font, int codepoint)
    {
        lock (Registered)
        {
            bool bold = font.Typeface.FontWeight >= 600;
            if (!ByChar.TryGetValue((codepoint, bold), out var face))
                ByChar[(codepoint, bold)] = face = SKFontManager.Default.MatchCharacter(null,
                    bold ? SKFontStyle.Bold : SKFontStyle.Normal, null, codepoint);
            if (face is null) return null;
            if (!Fonts.TryGetValue((face, font.Size), out var other))
                Fonts[(face, font.Size)] = other = new SKFont(face, font.Size) { Edging = SKFontEdging.Antialias, Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
            return other;
        }
    }

    private static SKTypeface Face(string family, bool bold)
    {
        if (Faces.TryGetValue((family, bold), out var face)) return face;
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        face = Registered.Where(f => Same(f.FamilyName, family) && !f.IsItalic)
            .OrderBy(f => Math.Abs(f.FontWeight - style.Weight)).FirstOrDefault();
        if (face is null && SKFontManager.Default.MatchFamily(family, style) is { } system && Same(system.FamilyName, family))
            face = system;
        face ??= Liberation(bold) ?? SKTypeface.Default;
        return Faces[(family, bold)] = face;
    }

    private static SKTypeface? Liberation(bool bold)
    {
        string path = Path.Combine(LiberationFolder, bold ? "LiberationSans-Bold.ttf" : "LiberationSans-Regular.ttf");
        return File.Exists(path) ? SKTypeface.FromFile(path) : null;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
