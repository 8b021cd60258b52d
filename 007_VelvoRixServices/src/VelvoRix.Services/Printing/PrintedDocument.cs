using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Собранная печатная форма: PDF и растры страниц для предпросмотра из одного и того же макета.
/// </summary>
public sealed class PrintedDocument
{
    private readonly IDocument _document;

    /// <param name="Copies">Сколько экземпляров печатать.</param>
    /// <param name="IsForm">Бланк на альбомном листе (УПД, ТОРГ-12, акт сверки, график смен) — печатать альбомом.</param>
    public PrintedDocument(IDocument document, string title, int Copies = 1, bool IsForm = false)
    {
        _document = document;
        Title = title;
        this.Copies = Copies;
        Landscape = IsForm;
    }

    public string Title { get; }
    public int Copies { get; }
    public bool Landscape { get; }

    public byte[] ToPdf() => _document.GeneratePdf();

    /// <summary>Страницы в PNG с заданным разрешением — для окна предпросмотра.</summary>
    public IReadOnlyList<byte[]> ToImages(int dpi)
        => _document.GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = QuestPDF.Infrastructure.ImageFormat.Png,
            RasterDpi = dpi,
        }).ToList();
}
