// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>Лист: размер, поля, стиль текста и три места — верхний колонтитул, содержимое, нижний.</summary>
public sealed class PageDescriptor
{
    internal PageSize Sheet = PageSizes.A4;
    internal float Margins;
    internal Func<TextStyle, TextStyle>? Style;
    internal readonly Container Top = new(), Body = new(), Bottom = new();

    internal PageDescriptor() { }

    public void Size(PageSize size) => Sheet = size;
    public void Margin(float value, Unit unit) => Margins = Units.Points(value, unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style;
    public IContainer Header() => Top;
    public IContainer Content() => Body;
    public IContainer Footer() => Bottom;
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();
    internal ColumnDescriptor() { }

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();
    internal RowDescriptor() { }

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    private Container Add(RowItemKind kind, float size)
    {
        var item = new Container();
        Row.Items.Add((kind, size, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Table = new();
    internal TableDescriptor() { }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Table));
    public void Header(Action<TableCellDescriptor> handler) => handler(new(Table.Header));
    public ITableCellContainer Cell() => TableCellDescriptor.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement table;
    internal TableColumnsDefinitionDescriptor(TableElement table) => this.table = table;

    public void ConstantColumn(float width) => table.Columns.Add((false, width));
    public void RelativeColumn(float size = 1) => table.Columns.Add((true, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<TableCell> cells;
    internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;

    public ITableCellContainer Cell() => Add(cells);

    internal static TableCell Add(List<TableCell> cells)
    {
        var cell = new TableCell();
        cells.Add(cell);
        return cell;
    }
}

/// <summary>Текст из кусков: <c>.Text(t => { t.Span(…); t.CurrentPageNumber(); … })</c>.</summary>
public sealed class TextDescriptor
{
    internal readonly TextElement Text = new();
    internal TextDescriptor() { }

    public TextSpanDescriptor Span(string? text) => Add(new Span { Text = text });
    public TextSpanDescriptor CurrentPageNumber() => Add(new Span { Kind = SpanKind.PageNumber });
    public TextSpanDescriptor TotalPages() => Add(new Span { Kind = SpanKind.TotalPages });
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Text.Own = style(TextStyle.Empty);

    private TextSpanDescriptor Add(Span span)
    {
        Text.Spans.Add(span);
        return new(span);
    }
}

/// <summary>Стиль куска текста; меняет его на месте, так что результат можно и не брать.</summary>
public sealed class TextSpanDescriptor
{
    private readonly Span span;
    internal TextSpanDescriptor(Span span) => this.span = span;

    public TextSpanDescriptor Bold() => With(span.Style with { Weight = 700 });
    public TextSpanDescriptor SemiBold() => With(span.Style with { Weight = 600 });
    public TextSpanDescriptor FontSize(float size) => With(span.Style with { Size = size });
    public TextSpanDescriptor FontColor(Color color) => With(span.Style with { Color = color });

    private TextSpanDescriptor With(TextStyle style)
    {
        span.Style = style;
        return this;
    }
}

public sealed class ImageDescriptor
{
    private readonly ImageElement image;
    internal ImageDescriptor(ImageElement image) => this.image = image;

    public ImageDescriptor FitArea()
    {
        image.FitArea = true;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly LineElement line;
    internal LineDescriptor(LineElement line) => this.line = line;

    public LineDescriptor LineColor(Color color)
    {
        line.Color = color;
        return this;
    }
}

/// <summary>Наполнение места. Одинаковые обёртки подряд (<c>Border(…).BorderColor(…)</c>,
/// <c>PaddingVertical(…).PaddingHorizontal(…)</c>) правят одну и ту же.</summary>
public static class ContainerExtensions
{
    private static Container Of(IContainer container) => (Container)container;

    private static T Wrap<T>(IContainer container) where T : Container, new() =>
        container is T same && same.Child is null ? same : Of(container).Set(new T());

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Of(container).Set(column.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Of(container).Set(row.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Of(container).Set(table.Table);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var span = new Span { Text = text };
        Of(container).Set(new TextElement()).Spans.Add(span);
        return new(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var text = new TextDescriptor();
        content(text);
        Of(container).Set(text.Text);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] data) =>
        new(Of(container).Set(new ImageElement(SKImage.FromEncodedData(data)
            ?? throw new ArgumentException("Картинка не читается", nameof(data)))));

    public static LineDescriptor LineHorizontal(this IContainer container, float size) =>
        new(Of(container).Set(new LineElement { Thickness = size }));

    public static IContainer Padding(this IContainer container, float value) => container.PaddingVertical(value).PaddingHorizontal(value);
    public static IContainer Padding(this IContainer container, float value, Unit unit) => container.Padding(Units.Points(value, unit));
    public static IContainer PaddingVertical(this IContainer container, float value) => container.PaddingTop(value).PaddingBottom(value);
    public static IContainer PaddingHorizontal(this IContainer container, float value) => container.PaddingLeft(value).PaddingRight(value);
    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, p => p.T += value);
    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, p => p.B += value);
    public static IContainer PaddingLeft(this IContainer container, float value) => Pad(container, p => p.L += value);
    public static IContainer PaddingRight(this IContainer container, float value) => Pad(container, p => p.R += value);

    private static Padding Pad(IContainer container, Action<Padding> change)
    {
        var padding = Wrap<Padding>(container);
        change(padding);
        return padding;
    }

    public static IContainer Border(this IContainer container, float value) => Edge(container, b => b.L = b.T = b.R = b.B = value);
    public static IContainer BorderTop(this IContainer container, float value) => Edge(container, b => b.T = value);
    public static IContainer BorderBottom(this IContainer container, float value) => Edge(container, b => b.B = value);
    public static IContainer BorderLeft(this IContainer container, float value) => Edge(container, b => b.L = value);
    public static IContainer BorderColor(this IContainer container, Color color) => Edge(container, b => b.Color = color);

    private static Border Edge(IContainer container, Action<Border> change)
    {
        var border = Wrap<Border>(container);
        change(border);
        return border;
    }

    public static IContainer Background(this IContainer container, Color color) => Of(container).Set(new Background { Color = color });

    public static IContainer AlignRight(this IContainer container) => Place(container, a => a.H = 1);
    public static IContainer AlignCenter(this IContainer container) => Place(container, a => a.H = 0.5f);
    public static IContainer AlignMiddle(this IContainer container) => Place(container, a => a.V = 0.5f);
    public static IContainer AlignBottom(this IContainer container) => Place(container, a => a.V = 1);

    private static Align Place(IContainer container, Action<Align> change)
    {
        var align = Wrap<Align>(container);
        change(align);
        return align;
    }

    public static IContainer Width(this IContainer container, float value) => Size(container, c => c.Width = value);
    public static IContainer Height(this IContainer container, float value) => Size(container, c => c.Height = value);
    public static IContainer Height(this IContainer container, float value, Unit unit) => container.Height(Units.Points(value, unit));
    public static IContainer MinHeight(this IContainer container, float value) => Size(container, c => c.MinHeight = value);

    private static Constrain Size(IContainer container, Action<Constrain> change)
    {
        var constrain = Wrap<Constrain>(container);
        change(constrain);
        return constrain;
    }

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style) =>
        Of(container).Set(new StyleScope { Style = style });

    public static ITableCellContainer RowSpan(this ITableCellContainer cell, uint rows)
    {
        ((TableCell)cell).RowSpan = (int)Math.Max(1, rows);
        return cell;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((TableCell)cell).ColSpan = (int)Math.Max(1, columns);
        return cell;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    public static TextStyle SemiBold(this TextStyle style) => style with { Weight = 600 };
    public static TextStyle FontColor(this TextStyle style, Color color) => style with { Color = color };
}

/// <summary>Несколько документов одним: страницы подряд.</summary>
public static class Document
{
    public static MergedDocument Merge(IEnumerable<IDocument> documents) => new(documents.ToList());
}

public sealed class MergedDocument : IDocument
{
    private readonly List<IDocument> documents;
    private bool originalNumbers;

    internal MergedDocument(List<IDocument> documents) => this.documents = documents;

    /// <summary>У каждого документа своя нумерация страниц и своё «из N».</summary>
    public MergedDocument UseOriginalPageNumbers()
    {
        originalNumbers = true;
        return this;
    }

    public DocumentMetadata GetMetadata() => documents.Count > 0 ? documents[0].GetMetadata() : new();

    public void Compose(IDocumentContainer container)
    {
        foreach (var document in documents)
        {
            if (originalNumbers && container is DocumentContainer pages && pages.Groups[^1].Count > 0) pages.Groups.Add([]);
            document.Compose(container);
        }
    }
}

public static class GenerateExtensions
{
    public static byte[] GeneratePdf(this IDocument document) => Renderer.Pdf(document);

    /// <summary>Каждая страница — PNG с разрешением <see cref="ImageGenerationSettings.RasterDpi"/>.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings) =>
        Renderer.Images(document, settings);
}
