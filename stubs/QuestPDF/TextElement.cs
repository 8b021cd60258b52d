// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal enum SpanKind { Text, PageNumber, TotalPages }

/// <summary>Кусок текста со своим стилем; номер страницы и число страниц подставляются при вёрстке страницы.</summary>
internal sealed class Span
{
    internal string? Text;
    internal SpanKind Kind;
    internal TextStyle Style = TextStyle.Empty;
}

/// <summary>Абзац из кусков: переносится по словам под ширину, режется по строкам между страницами.</summary>
internal sealed partial class TextElement : Element
{
    internal readonly List<Span> Spans = [];
    internal TextStyle Own = TextStyle.Empty;
    internal float HAlign;
    private TextStyle outer = TextStyle.Default;
    private int skip, take = int.MaxValue;
    private readonly Dictionary<(float, int, int), List<Line>> laid = [];

    private sealed record Piece(string Text, SKFont Font, SKColor Color, float X);

    private sealed class Line
    {
        internal readonly List<Piece> Pieces = [];
        internal float Width, Ascent, Descent;
        internal float Height => Ascent + Descent;

        internal void Fit(SKFont font)
        {
            var m = font.Metrics;
            Ascent = Math.Max(Ascent, -m.Ascent);
            Descent = Math.Max(Descent, m.Descent);
        }

        internal void Add(string text, SKFont font, SKColor color, float width)
        {
            Pieces.Add(new(text, font, color, Width));
            Width += width;
            Fit(font);
        }
    }

    internal override void Inherit(TextStyle style) => outer = style;

    internal override Size Measure(float w, float h)
    {
        var lines = Mine(w);
        return new(lines.Count == 0 ? 0 : Math.Min(w, lines.Max(l => l.Width)), lines.Sum(l => l.Height));
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        foreach (var line in Mine(w))
        {
            // Alignment here only shifts the whole line by HAlign times the spare width, so 0
            // keeps it left, 0.5 centres it and 1 right-aligns it; this stub has no justified text
            // with stretched spaces, which QuestPDF's text API offers through Justify.
            float left = x + Math.Max(0, w - line.Width) * HAlign, baseline = y + line.Ascent;
            foreach (var piece in line.Pieces)
            {
                using var paint = new SKPaint { Color = piece.Color, IsAntialias = true };
                canvas.DrawText(piece.Text, left + piece.X, baseline, piece.Font, paint);
            }
            y += line.Height;
        }
    }

    internal override (Element?, Element?) Split(float w, float h, bool force)
    {
        var lines = Mine(w);
        int n = 0;
        for (float used = 0; n < lines.Count && used + lines[n].Height <= h + Eps; n++) used += lines[n].Height;
        if (n == lines.Count) return (this, null);
        if (n == 0 && !force) return (null, this);
        n = Math.Max(n, 1);
        return (Slice(skip, n), Slice(skip + n, lines.Count - n));
    }

    private TextElement Slice(int from, int count)
    {
        var part = (TextElement)MemberwiseClone();
        (part.skip, part.take) = (from, count);
        return part;
    }

    /// <summary>Строки этой части абзаца.</summary>
    private List<Line> Mine(float w) => Lines(w).Skip(skip).Take(take).ToList();

    private List<Line> Lines(float w)
    {
        // номер страницы меняет только текст, где он есть
        var key = Spans.Any(s => s.Kind != SpanKind.Text) ? (w, Pages.Current, Pages.Total) : (w, 0, 0);
        if (laid.TryGetValue(key, out var done)) return done;
        var lines = new List<Line> { new() };
        var style = TextStyle.Default.Over(outer).Over(Own);
        foreach (var span in Spans)
        {
            var s = style.Over(span.Style);
            var font = FontManager.Font(s.Family!, s.Weight!.Value, s.Size!.Value);
            var color = new SKColor(s.Color!.Value.Argb);
            string text = span.Kind switch
            {
                SpanKind.PageNumber => Pages.Current.ToString(),
                SpanKind.TotalPages => Pages.Total.ToString(),
                _ => span.Text ?? "",
            };
            if (lines[^1].Pieces.Count == 0) lines[^1].Fit(font);
            foreach (Match m in Token().Matches(text.Replace("\r", "")))
            {
                var line = lines[^1];
                if (m.Value == "\n")
                {
                    lines.Add(line = new Line());
                    line.Fit(font);
                    continue;
                }
                var runs = Runs(m.Value, font);
                float width = runs.Sum(r => r.Width);
                bool space = char.IsWhiteSpace(m.Value[0]);
                if (line.Width + width > w + Eps && line.Pieces.Count > 0)
                {
                    if (space) continue; // пробел на месте переноса не печатается
                    TrimEnd(line);
                    lines.Add(line = new Line());
                }
                if (width <= w + Eps || space)
                {
                    foreach (var r in runs) line.Add(r.Text, r.Font, color, r.Width);
                    continue;
                }
                // слово длиннее строки — по буквам
                foreach (var r in runs)
                    for (int i = 0; i < r.Text.Length; i += char.IsSurrogatePair(r.Text, i) ? 2 : 1)
                    {
                        string letter = r.Text.Substring(i, char.IsSurrogatePair(r.Text, i) ? 2 : 1);
                        float lw = r.Font.MeasureText(letter);
                        if (line.Width + lw > w + Eps && line.Pieces.Count > 0) lines.Add(line = new Line());
                        line.Add(letter, r.Font, color, lw);
                    }
            }
        }
        foreach (var line in lines) TrimEnd(line);
        return laid[key] = lines;
    }

    private static void TrimEnd(Line line)
    {
        while (line.Pieces.Count > 0 && string.IsNullOrWhiteSpace(line.Pieces[^1].Text))
        {
            line.Width = line.Pieces[^1].X;
            line.Pieces.RemoveAt(line.Pieces.Count - 1);
        }
    }

    /// <summary>Слово кусками одного шрифта: знаки, которых в шрифте нет, — шрифтом, где они есть.</summary>
    private static List<(string Text, SKFont Font, float Width)> Runs(string word, SKFont font)
    {
        var runs = new List<(string, SKFont, float)>();
        var part = new StringBuilder();
        SKFont? current = null;
        for (int i = 0; i < word.Length;)
        {
            Rune.DecodeFromUtf16(word.AsSpan(i), out var rune, out int n);
            var f = font.ContainsGlyph(rune.Value) ? font : FontManager.ForChar(font, rune.Value) ?? font;
            if (f != current && part.Length > 0)
            {
                runs.Add((part.ToString(), current!, current!.MeasureText(part.ToString())));
                part.Clear();
            }
            current = f;
            part.Append(word, i, n);
            i += n;
        }
        if (part.Length > 0) runs.Add((part.ToString(), current!, current!.MeasureText(part.ToString())));
        return runs;
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Token();
}
