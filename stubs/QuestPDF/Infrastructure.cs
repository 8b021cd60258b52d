// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Professional }

public enum Unit { Millimetre }

public enum ImageFormat { Png }

public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public int RasterDpi { get; set; } = 144;
}

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Creator { get; set; }
}

/// <summary>Печатный документ: метаданные и вёрстка страниц.</summary>
public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>Место под один элемент; всё наполнение — методами расширения из <c>QuestPDF.Fluent</c>.</summary>
public interface IContainer;

/// <summary>Ячейка таблицы: ещё и строки/столбцы, которые она занимает.</summary>
public interface ITableCellContainer : IContainer;

public readonly struct Color
{
    internal readonly uint Argb;
    internal Color(uint argb) => Argb = argb;
}

/// <summary>Стиль текста: заданы только изменённые свойства, остальное берётся от внешнего стиля.</summary>
public sealed record TextStyle
{
    internal static readonly TextStyle Empty = new();
    internal static readonly TextStyle Default = new() { Size = 12, Family = "Arial", Weight = 400, Color = new Color(0xFF000000) };

    internal float? Size { get; init; }
    internal string? Family { get; init; }
    internal int? Weight { get; init; }
    internal Color? Color { get; init; }

    /// <summary>Этот стиль, поверх которого лёг <paramref name="top"/>.</summary>
    internal TextStyle Over(TextStyle top) => new()
    {
        Size = top.Size ?? Size, Family = top.Family ?? Family, Weight = top.Weight ?? Weight, Color = top.Color ?? Color,
    };
}
