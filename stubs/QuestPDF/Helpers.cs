// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Размер листа в пунктах (1/72 дюйма).</summary>
public sealed class PageSize
{
    internal readonly float Width, Height;
    internal PageSize(float width, float height) => (Width, Height) = (width, height);

    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    /// <summary>
    /// Derived from 210 × 297 mm, this gives about 595.3 × 841.9 points, slightly under QuestPDF's
    /// own 595.4 × 842.
    /// </summary>
    public static PageSize A4 => new(210 * Units.PerMillimetre, 297 * Units.PerMillimetre);
}

internal static class Units
{
    internal const float PerMillimetre = 72 / 25.4f;

    internal static float Points(float value, Unit unit) => unit switch
    {
        Unit.Millimetre => value * PerMillimetre,
        _ => value,
    };
}

/// <summary>Цвета палитры Material, которые берут формы.</summary>
public static class Colors
{
    public static readonly Color White = new(0xFFFFFFFF);
    public static readonly Color Black = new(0xFF000000);

    public static class Grey
    {
        public static readonly Color Lighten3 = new(0xFFEEEEEE);
        public static readonly Color Lighten1 = new(0xFFBDBDBD);
        public static readonly Color Darken1 = new(0xFF757575);
        public static readonly Color Darken2 = new(0xFF616161);
    }

    public static class Amber
    {
        public static readonly Color Lighten4 = new(0xFFFFECB3);
    }

    public static class Green
    {
        public static readonly Color Lighten4 = new(0xFFC8E6C9);
    }
}
