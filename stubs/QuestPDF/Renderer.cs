// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>Страницы документа; у объединённого с «своими номерами» — группами, нумерация в каждой своя.</summary>
internal sealed class DocumentContainer : IDocumentContainer
{
    internal readonly List<List<PageDescriptor>> Groups = [[]];

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        Groups[^1].Add(page);
    }
}

/// <summary>Раскладка по листам и вывод в PDF или PNG одним и тем же рисованием.</summary>
internal static class Renderer
{
    private sealed record Sheet(PageDescriptor Page, Element? Body, int Number, int Total);

    internal static byte[] Pdf(IDocument document)
    {
        var sheets = Sheets(document);
        var about = document.GetMetadata();
        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Title = about.Title ?? "";
        metadata.Author = about.Author ?? "";
        metadata.Creator = about.Creator ?? "";
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream, metadata))
        {
            foreach (var sheet in sheets)
            {
                Draw(pdf.BeginPage(sheet.Page.Sheet.Width, sheet.Page.Sheet.Height), sheet);
                pdf.EndPage();
            }
            pdf.Close();
        }
        return stream.ToArray();
    }

    internal static List<byte[]> Images(IDocument document, ImageGenerationSettings settings)
    {
        float scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        foreach (var sheet in Sheets(document))
        {
            var info = new SKImageInfo((int)Math.Ceiling(sheet.Page.Sheet.Width * scale), (int)Math.Ceiling(sheet.Page.Sheet.Height * scale));
            using var surface = SKSurface.Create(info);
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            Draw(surface.Canvas, sheet);
            using var image = surface.Snapshot();
            // The settings' image format is ignored and every page is encoded as PNG, whereas
            // QuestPDF encodes in the format the settings name.
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
        }
        return images;
    }

    private static List<Sheet> Sheets(IDocument document)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        var sheets = new List<Sheet>();
        foreach (var group in container.Groups.Where(g => g.Count > 0))
        {
            foreach (var page in group)
            {
                var style = TextStyle.Default.Over(page.Style?.Invoke(TextStyle.Empty) ?? TextStyle.Empty);
                foreach (var slot in new[] { page.Top, page.Body, page.Bottom }) slot.Inherit(style);
            }
            // Первый проход — сколько листов, второй — уже с их числом для «из N».
            sheets.AddRange(Paginate(group, Paginate(group, 0).Count));
        }
        return sheets;
    }

    private static List<Sheet> Paginate(List<PageDescriptor> pages, int total)
    {
        var sheets = new List<Sheet>();
        Pages.Total = total;
        foreach (var page in pages)
        {
            Element? rest = page.Body;
            while (rest is not null)
            {
                Pages.Current = sheets.Count + 1;
                var (w, h) = Area(page);
                var (head, tail) = rest.Split(w, h, false);
                if (head is null) (head, tail) = rest.Split(w, h, true);
                sheets.Add(new Sheet(page, head, sheets.Count + 1, total));
                rest = tail;
            }
        }
        return sheets;
    }

    /// <summary>Ширина и высота места под содержимое: лист без полей, верхнего и нижнего колонтитула.</summary>
    private static (float W, float H) Area(PageDescriptor page)
    {
        float w = page.Sheet.Width - 2 * page.Margins;
        return (w, page.Sheet.Height - 2 * page.Margins - page.Top.Measure(w, Element.Free).H - page.Bottom.Measure(w, Element.Free).H);
    }

    private static void Draw(SKCanvas canvas, Sheet sheet)
    {
        (Pages.Current, Pages.Total) = (sheet.Number, sheet.Total);
        var page = sheet.Page;
        float m = page.Margins, w = page.Sheet.Width - 2 * m;
        float top = page.Top.Measure(w, Element.Free).H, bottom = page.Bottom.Measure(w, Element.Free).H;
        float h = page.Sheet.Height - 2 * m - top - bottom;
        page.Top.Draw(canvas, m, m, w, top);
        if (sheet.Body is { } body)
        {
            canvas.Save();
            canvas.ClipRect(SKRect.Create(m - 1, m + top - 1, w + 2, h + 2)); // рамка по краю видна целиком
            body.Draw(canvas, m, m + top, w, Math.Min(h, body.Measure(w, Element.Free).H));
            canvas.Restore();
        }
        page.Bottom.Draw(canvas, m, page.Sheet.Height - m - bottom, w, bottom);
    }
}
