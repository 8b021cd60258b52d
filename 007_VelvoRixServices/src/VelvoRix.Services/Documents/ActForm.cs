/*
 * Lays out one ClosingDocument as a QuestPDF document. GetMetadata fills the PDF properties from
 * the number, date and seller, and Compose builds an A4 page: heading, parties, the works table,
 * totals, a line with the count and sum, the amount in words, and two signature blocks. Content
 * that overflows continues onto further pages, and the footer numbers every page.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using VelvoRix.Services.Printing;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Акт выполненных работ (оказанных услуг) — работы наряда; запчасти идут в ТОРГ-12.
/// Книжный A4: стороны, основание, таблица работ, итог прописью, подписи исполнителя и заказчика.
/// </summary>
internal sealed class ActForm(ClosingDocument doc) : IDocument
{
    /// <summary>
    /// The title uses the numeric date, while the heading uses RuDates.Long.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Акт № {doc.Number} от {doc.Date:dd.MM.yyyy}",
        Author = doc.Seller.Name,
        Creator = "АвтоПост",
    };

    public void Compose(IDocumentContainer container)
    {
        // Materialised once, so the table, totals, count and amount in words all read the same
        // lines.
        var works = doc.Works.ToList();
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(12, Unit.Millimetre);
            page.DefaultTextStyle(t => PdfSetup.Base(t, 9));

            page.Content().Column(c =>
            {
                c.Spacing(4);
                c.Item().Text($"Акт № {doc.Number} от {RuDates.Long(doc.Date)}").Bold().FontSize(13);
                c.Item().PaddingBottom(4).LineHorizontal(1);
                FormKit.Party(c, "Исполнитель", doc.Seller.Details());
                FormKit.Party(c, "Заказчик", doc.Buyer.Details());
                FormKit.Party(c, "Основание", doc.Basis);
                // The vehicle row appears only when CarText is set.
                if (doc.CarText is { } car)
                    FormKit.Party(c, "Автомобиль", car);

                c.Item().PaddingTop(6).Element(x => FormKit.Lines(x, works));
                FormKit.Totals(c, doc, works);

                // The count is the number of work lines; the sum is their Gross total, so lines of
                // 1500 and 2500 give 2 services for 4000.
                c.Item().PaddingTop(4).Text(
                    $"Всего оказано услуг {works.Count}, на сумму {FormKit.Sum(works.Sum(l => l.Gross))} руб.");
                c.Item().Text(RuWords.Money(works.Sum(l => l.Gross))).Bold();
                c.Item().PaddingTop(4).Text("Вышеперечисленные работы (услуги) выполнены полностью и в срок. " +
                                            "Заказчик претензий по объему, качеству и срокам оказания услуг не имеет.");
                c.Item().PaddingTop(4).LineHorizontal(1);

                c.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("ИСПОЛНИТЕЛЬ").Bold();
                        // Only the executor's signature carries a position and name from the
                        // document.
                        s.Item().PaddingTop(8).Signature(doc.SignerPosition, doc.SignerName);
                        s.Item().PaddingTop(4).Text("М.П.");
                    });
                    // A fixed gap between the two equal-width signature columns.
                    row.ConstantItem(24);
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("ЗАКАЗЧИК").Bold();
                        // The customer's signature is left blank, with no position or name.
                        s.Item().PaddingTop(8).Signature(null, null);
                        s.Item().PaddingTop(4).Text("М.П.");
                    });
                });
            });

            // The page numbers are filled in by QuestPDF at render time, giving "Страница N из M".
            page.Footer().AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Darken1));
                t.Span("Страница ");
                t.CurrentPageNumber();
                t.Span(" из ");
                t.TotalPages();
            });
        });
    }
}
