/*
 * Renders a payment invoice PDF from a `ClosingDocument` and an optional logo. Everything sits in
 * one content column on A4 pages: the payee's bank details grid, the title, the parties, the lines
 * table with its totals, the prepaid and remaining amounts, the amount in words, and the
 * signatures. QuestPDF asks `GetMetadata` for the PDF properties and `Compose` for the layout. The
 * lines table, totals and signature lines come from `FormKit`, so they share the grid and type
 * sizes of the other forms.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using VelvoRix.Services.Printing;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Счёт на оплату: банковские реквизиты получателя как в платёжном поручении, стороны, строки с НДС внутри,
/// предоплата и «всего к оплате» прописью. Логотип из настроек печати — в шапке, если задан.
/// </summary>
internal sealed class PaymentInvoiceForm(ClosingDocument doc, byte[]? logo) : IDocument
{
    /// <summary>
    /// The title repeats the printed heading, but with a numeric `dd.MM.yyyy` date instead of the
    /// long date from `RuDates`.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Счёт на оплату № {doc.Number} от {doc.Date:dd.MM.yyyy}",
        Author = doc.Seller.Name,
        Creator = "АвтоПост",
    };

    public void Compose(IDocumentContainer container)
    {
        var seller = doc.Seller;
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(12, Unit.Millimetre);
            // A 9 pt base size, which is larger than the 7 pt `FormKit.FormText` used by the
            // unified forms.
            page.DefaultTextStyle(t => PdfSetup.Base(t, 9));

            page.Content().Column(c =>
            {
                c.Spacing(4);
                // Without a logo no item is added, so the bank grid moves up to the top of the
                // page.
                if (logo != null)
                    c.Item().Height(50).Image(logo).FitArea();

                // Реквизиты получателя — в том же порядке, что в платёжном поручении.
                c.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3);
                        columns.ConstantColumn(50);
                        columns.RelativeColumn(2);
                    });
                    // The grid has four rows. Rows 1–2 hold the bank name, spanning two rows, then
                    // БИК and the correspondent account in the two right columns. Rows 3–4 hold
                    // the payee block and the account, each spanning two rows.
                    FormKit.Grid(table.Cell().RowSpan(2)).Column(b =>
                    {
                        b.Item().Text(seller.BankName ?? "");
                        b.Item().PaddingTop(6).Text("Банк получателя").FontSize(7);
                    });
                    FormKit.Left(table.Cell(), "БИК");
                    FormKit.Left(table.Cell(), seller.Bik ?? "");
                    FormKit.Left(table.Cell(), "Сч. №");
                    FormKit.Left(table.Cell(), seller.CorrAccount ?? "");
                    FormKit.Grid(table.Cell().RowSpan(2)).Column(b =>
                    {
                        // КПП is appended only when it is set. A missing ИНН still prints the
                        // label.
                        b.Item().Text("ИНН " + (seller.Inn ?? "") + (seller.Kpp is { } kpp ? "   КПП " + kpp : ""));
                        b.Item().Text(seller.Name);
                        b.Item().PaddingTop(6).Text("Получатель").FontSize(7);
                    });
                    FormKit.Left(table.Cell().RowSpan(2), "Сч. №");
                    FormKit.Left(table.Cell().RowSpan(2), seller.Account ?? "");
                });

                c.Item().PaddingTop(8).Text($"Счёт на оплату № {doc.Number} от {RuDates.Long(doc.Date)}").Bold().FontSize(13);
                c.Item().PaddingBottom(4).LineHorizontal(1);
                FormKit.Party(c, "Поставщик", seller.Details());
                FormKit.Party(c, "Покупатель", doc.Buyer.Details());
                FormKit.Party(c, "Основание", doc.Basis);
                if (doc.CarText is { } car)
                    FormKit.Party(c, "Автомобиль", car);

                c.Item().PaddingTop(6).Element(x => FormKit.Lines(x, doc.Lines));
                FormKit.Totals(c, doc, doc.Lines);
                // Without a prepayment only the `Totals` rows appear. With one, the amount already
                // paid and `ToPay` are added under them.
                if (doc.PaidBefore > 0)
                {
                    c.Item().AlignRight().Text($"Оплачено ранее: {FormKit.Sum(doc.PaidBefore)}").Bold();
                    c.Item().AlignRight().Text($"Всего к оплате: {FormKit.Sum(doc.ToPay)}").Bold();
                }

                // The count and the words below use `doc.ToPay`, not the line total, so after a
                // prepayment they show the remaining amount.
                c.Item().PaddingTop(4).Text(
                    $"Всего наименований {doc.Lines.Count}, на сумму {FormKit.Sum(doc.ToPay)} руб.");
                c.Item().Text(RuWords.Money(doc.ToPay)).Bold();
                c.Item().PaddingTop(4).LineHorizontal(1);

                c.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text(doc.SignerPosition).Bold();
                        // The position is passed as null because it is already printed in bold
                        // above, so its blank stays empty.
                        s.Item().PaddingTop(8).Signature(null, doc.SignerName);
                    });
                    row.ConstantItem(24);
                    row.RelativeItem().Column(s =>
                    {
                        // For an entrepreneur the right column is left empty, so no accountant
                        // line is drawn. The left signature keeps its half width.
                        if (seller.Kind == PartyKind.Entrepreneur)
                            return;
                        s.Item().Text("Бухгалтер").Bold();
                        s.Item().PaddingTop(8).Signature(null, doc.ChiefAccountant);
                    });
                });
            });
        });
    }
}
