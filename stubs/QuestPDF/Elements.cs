// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>Номер рисуемой страницы и число страниц документа — для текста «Страница N из M».</summary>
internal static class Pages
{
    [ThreadStatic] internal static int Current;
    [ThreadStatic] internal static int Total;
}

internal readonly record struct Size(float W, float H);

/// <summary>
/// Элемент вёрстки. Размеры — в пунктах. Ширину задаёт родитель; высоту элемент знает сам,
/// а длинный (столбец, таблица, текст) умеет разрезаться по высоте страницы.
/// </summary>
internal abstract class Element
{
    internal const float Eps = 0.01f;
    internal const float Free = float.PositiveInfinity;

    /// <summary>Сколько места нужно при ширине <paramref name="w"/> и высоте <paramref name="h"/> (ширина — не больше данной).</summary>
    internal abstract Size Measure(float w, float h);

    internal abstract void Draw(SKCanvas canvas, float x, float y, float w, float h);

    /// <summary>Что входит в высоту <paramref name="h"/> и что уходит на следующую страницу;
    /// <paramref name="force"/> — страница пуста, взять хоть что-нибудь.</summary>
    internal virtual (Element? Head, Element? Tail) Split(float w, float h, bool force) => Whole(w, h, force);

    /// <summary>Стиль текста снаружи (страница, ячейка) доходит до каждого текста.</summary>
    internal virtual void Inherit(TextStyle style) { }

    /// <summary>
    /// Если страница пуста (force), элемент, который не помещается, всё равно берётся целиком,
    /// тогда как QuestPDF в таком случае сообщает об ошибке вёрстки.
    /// </summary>
    protected (Element?, Element?) Whole(float w, float h, bool force) =>
        force || Measure(w, Free).H <= h + Eps ? (this, null) : (null, this);

    internal static SKPaint Paint(Color color) => new() { Color = new SKColor(color.Argb), IsAntialias = true };
}

/// <summary>Место под один элемент. Обёртки (отступ, рамка, фон, выравнивание) — его наследники.</summary>
internal class Container : Element, IContainer
{
    internal Element? Child;

    /// <summary>
    /// Прежнее содержимое заменяется без проверки, тогда как QuestPDF бросает исключение, когда
    /// месту под один элемент дают второй.
    /// </summary>
    internal T Set<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    internal override Size Measure(float w, float h) => Child?.Measure(w, h) ?? default;

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h) => Child?.Draw(canvas, x, y, w, h);

    internal override (Element?, Element?) Split(float w, float h, bool force) =>
        Child is null ? Whole(w, h, force) : Wrap(Child.Split(w, h, force));

    internal override void Inherit(TextStyle style) => Child?.Inherit(style);

    /// <summary>Обе части разрезанного содержимого — в такой же обёртке.</summary>
    protected (Element?, Element?) Wrap((Element? Head, Element? Tail) parts) =>
        (parts.Head is null ? null : With(parts.Head), parts.Tail is null ? null : With(parts.Tail));

    private Container With(Element child)
    {
        var copy = (Container)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding : Container
{
    internal float L, T, R, B;

    internal override Size Measure(float w, float h)
    {
        var s = base.Measure(Math.Max(0, w - L - R), h - T - B);
        return new(s.W + L + R, s.H + T + B);
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h) =>
        base.Draw(canvas, x + L, y + T, Math.Max(0, w - L - R), Math.Max(0, h - T - B));

    internal override (Element?, Element?) Split(float w, float h, bool force) =>
        Child is null ? Whole(w, h, force) : Wrap(Child.Split(Math.Max(0, w - L - R), h - T - B, force));
}

/// <summary>Рамка рисуется по краю места и места не занимает.</summary>
internal sealed class Border : Container
{
    internal float L, T, R, B;
    internal Color Color = Colors.Black;

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        base.Draw(canvas, x, y, w, h);
        using var paint = Paint(Color);
        if (T > 0) canvas.DrawRect(x - L / 2, y - T / 2, w + (L + R) / 2, T, paint);
        if (B > 0) canvas.DrawRect(x - L / 2, y + h - B / 2, w + (L + R) / 2, B, paint);
        if (L > 0) canvas.DrawRect(x - L / 2, y - T / 2, L, h + (T + B) / 2, paint);
        if (R > 0) canvas.DrawRect(x + w - R / 2, y - T / 2, R, h + (T + B) / 2, paint);
    }
}

internal sealed class Background : Container
{
    internal Color Color = Colors.White;

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        using (var paint = Paint(Color)) canvas.DrawRect(x, y, w, h, paint);
        base.Draw(canvas, x, y, w, h);
    }
}

/// <summary>Выравнивание: содержимое своего размера ставится к краю или в середину места (0 — начало, 1 — конец).</summary>
internal sealed class Align : Container
{
    internal float? H, V;

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        if (Child is null) return;
        var s = Child.Measure(w, h);
        float cw = H is null ? w : Math.Min(s.W, w), ch = V is null ? h : Math.Min(s.H, h);
        Child.Draw(canvas, x + (w - cw) * (H ?? 0), y + (h - ch) * (V ?? 0), cw, ch);
    }

    internal override (Element?, Element?) Split(float w, float h, bool force) =>
        Child is null || V is not null ? Whole(w, h, force)
            : Wrap(Child.Split(H is null ? w : Math.Min(Child.Measure(w, Free).W, w), h, force));

    internal override void Inherit(TextStyle style)
    {
        if (Child is TextElement text) text.HAlign = H ?? 0;
        base.Inherit(style);
    }
}

/// <summary>Заданная ширина, высота или наименьшая высота.</summary>
internal sealed class Constrain : Container
{
    internal float? Width, Height, MinHeight;

    internal override Size Measure(float w, float h)
    {
        float cw = Math.Min(Width ?? w, w);
        var s = base.Measure(cw, Height ?? h);
        return new(Width is null ? s.W : cw, Height ?? Math.Max(MinHeight ?? 0, s.H));
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h) =>
        base.Draw(canvas, x, y, Math.Min(Width ?? w, w), Height ?? h);

    internal override (Element?, Element?) Split(float w, float h, bool force) =>
        Child is null || Height is not null ? Whole(w, h, force) : Wrap(Child.Split(Math.Min(Width ?? w, w), h, force));
}

/// <summary>Стиль текста по умолчанию для всего, что внутри.</summary>
internal sealed class StyleScope : Container
{
    internal Func<TextStyle, TextStyle> Style = s => s;

    internal override void Inherit(TextStyle style) => base.Inherit(style.Over(Style(TextStyle.Empty)));
}

/// <summary>Элементы сверху вниз через промежуток; между ними страница и разрывается.</summary>
internal sealed class ColumnElement : Element
{
    internal List<Element> Items = [];
    internal float Spacing;

    internal override Size Measure(float w, float h)
    {
        float width = 0, height = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var s = Items[i].Measure(w, Free);
            width = Math.Max(width, s.W);
            height += s.H + (i > 0 ? Spacing : 0);
        }
        return new(width, height);
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        foreach (var item in Items)
        {
            float ih = item.Measure(w, Free).H;
            item.Draw(canvas, x, y, w, ih);
            y += ih + Spacing;
        }
    }

    internal override (Element?, Element?) Split(float w, float h, bool force)
    {
        float top = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            if (i > 0) top += Spacing;
            float ih = Items[i].Measure(w, Free).H;
            if (top + ih <= h + Eps)
            {
                top += ih;
                continue;
            }
            var (head, tail) = Items[i].Split(w, h - top, force && i == 0);
            var first = Items.Take(i).ToList();
            if (head is not null) first.Add(head);
            if (first.Count == 0) return (null, this);
            var rest = Items.Skip(i + 1).ToList();
            if (tail is not null) rest.Insert(0, tail);
            return (With(first), rest.Count == 0 ? null : With(rest));
        }
        return (this, null);
    }

    internal override void Inherit(TextStyle style) => Items.ForEach(i => i.Inherit(style));

    private ColumnElement With(List<Element> items) => new() { Items = items, Spacing = Spacing };
}

internal enum RowItemKind { Relative, Constant, Auto }

/// <summary>Элементы слева направо: постоянной ширины, по своему содержимому и остаток долями.</summary>
internal sealed class RowElement : Element
{
    internal readonly List<(RowItemKind Kind, float Size, Container Item)> Items = [];

    private float[] Widths(float w)
    {
        var widths = new float[Items.Count];
        float used = 0, parts = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Constant) used += widths[i] = Items[i].Size;
            if (Items[i].Kind == RowItemKind.Relative) parts += Items[i].Size;
        }
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Auto) used += widths[i] = Items[i].Item.Measure(Math.Max(0, w - used), Free).W;
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Relative) widths[i] = Math.Max(0, w - used) * Items[i].Size / parts;
        return widths;
    }

    /// <summary>
    /// Split здесь не переопределён, поэтому строка уходит на следующую страницу целиком (или
    /// целиком берётся на пустую), тогда как в QuestPDF содержимое элементов строки может
    /// продолжаться на следующей странице.
    /// </summary>
    internal override Size Measure(float w, float h)
    {
        var widths = Widths(w);
        float height = 0;
        for (int i = 0; i < Items.Count; i++) height = Math.Max(height, Items[i].Item.Measure(widths[i], h).H);
        return new(Items.Any(i => i.Kind == RowItemKind.Relative) ? w : Math.Min(w, widths.Sum()), height);
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        var widths = Widths(w);
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(canvas, x, y, widths[i], h);
            x += widths[i];
        }
    }

    internal override void Inherit(TextStyle style) => Items.ForEach(i => i.Item.Inherit(style));
}

internal sealed class ImageElement(SKImage image) : Element
{
    /// <summary>Вписать в место целиком; иначе — по ширине.</summary>
    internal bool FitArea;

    internal override Size Measure(float w, float h)
    {
        float scale = FitArea && !float.IsInfinity(h) ? Math.Min(w / image.Width, h / image.Height) : w / image.Width;
        return new(image.Width * scale, image.Height * scale);
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        var s = Measure(w, h);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(image, SKRect.Create(x, y, s.W, s.H), new SKSamplingOptions(SKFilterMode.Linear), paint);
    }
}

internal sealed class LineElement : Element
{
    internal float Thickness;
    internal Color Color = Colors.Black;

    internal override Size Measure(float w, float h) => new(w, Thickness);

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        using var paint = Paint(Color);
        canvas.DrawRect(x, y, w, Thickness, paint);
    }
}
