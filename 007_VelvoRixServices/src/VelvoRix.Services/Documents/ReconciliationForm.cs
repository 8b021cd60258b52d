/*
 * Renders a reconciliation statement as a landscape A4 PDF with QuestPDF from one Reconciliation
 * record captured by the primary constructor. Compose lays out the title block, the ledger built
 * by Table, the closing sentence from Result and two signature blocks, and GetMetadata takes its
 * title and author from the same record. Balances share one sign rule: a positive value is owed to
 * the seller and shows as debit, and a negative value is owed to the buyer and shows as credit.
 */
using VelvoRix.Services.Fleet;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelvoRix.Services.Documents;

// Акт сверки взаимных расчётов. Колонки покупателя остаются пустыми для заполнения.
internal sealed class ReconciliationForm(Reconciliation data) : IDocument
{
    /// <summary>
    /// The title repeats the From–To period printed in the heading, and Author is the seller who
    /// issues the statement.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Акт сверки за {data.From:dd.MM.yyyy} — {data.To:dd.MM.yyyy}",
        Author = data.Seller.Name,
        Creator = "АвтоПост",
    };

    public void Compose(IDocumentContainer container) =>
        container.Page(page =>
        {
            // Landscape is needed for ten columns. The constant columns below take 372 pt of the
            // roughly 774 pt left inside the 12 mm margins, and the rest goes to the three
            // relative columns in the ratio 2.2 : 1.4 : 1.0.
            page.Size(PageSizes.A4.Landscape());
            page.Margin(12, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FormText());

            page.Content().Column(c =>
            {
                c.Spacing(5);

                c.Item().AlignCenter().Text("Акт сверки взаимных расчётов").Bold().FontSize(13);
                c.Item().AlignCenter().Text($"за период с {data.From:dd.MM.yyyy} по {data.To:dd.MM.yyyy}");
                c.Item().AlignCenter().Text($"между {data.Seller.Name} и {data.Buyer.Name}");
                c.Item().AlignCenter().Text($"по договору № {data.Contract.Number} от {data.Contract.Date:dd.MM.yyyy}");

                c.Item().PaddingTop(4).Text(
                    $"Мы, нижеподписавшиеся, {data.Seller.Name} и {data.Buyer.Name}, составили настоящий акт " +
                    "сверки в том, что состояние взаимных расчётов по данным учёта следующее:");

                c.Item().PaddingTop(2).Element(Table);

                // Result restates the signed closing balance in words, so it agrees with the last
                // row of the table.
                c.Item().PaddingTop(4).Text(Result()).SemiBold();

                c.Item().PaddingTop(12).Row(row =>
                {
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("От " + data.Seller.Name).Bold();
                        s.Item().PaddingTop(10).Signature(data.SignerPosition, data.SignerName);
                        // The chief accountant line is printed only when the record has one, while
                        // the seller's signer is always printed.
                        if (data.ChiefAccountant is { } accountant)
                            s.Item().PaddingTop(6).Signature("Главный бухгалтер", accountant);
                        s.Item().PaddingTop(6).Text("М.П.");
                    });
                    // A fixed 30-point gap separates the two signature columns, which otherwise
                    // share the width equally.
                    row.ConstantItem(30);
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("От " + data.Buyer.Name).Bold();
                        // The buyer block gets neither a position nor a name, so the buyer signs
                        // by hand.
                        s.Item().PaddingTop(10).Signature(null, null);
                        s.Item().PaddingTop(6).Text("М.П.");
                    });
                });
            });

            // The footer prints "current / total" page numbers, since a long list of lines can
            // spread the table over several pages.
            page.Footer().AlignRight().Text(t =>
            {
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });

    /// <summary>
    /// The wording depends on the sign of Closing. For example, Closing = -250000 takes the buyer
    /// branch, which negates it, so both FormKit.Sum and RuWords.Money receive 250000, and Money
    /// reads that as kopecks: «Две тысячи пятьсот рублей 00 копеек».
    /// </summary>
    private string Result()
    {
        var by = $"По данным {data.Seller.Name} на {data.To:dd.MM.yyyy}";
        return data.Closing switch
        {
            > 0 => $"{by} задолженность в пользу {data.Seller.Name} составляет {FormKit.Sum(data.Closing)} руб. ({RuWords.Money(data.Closing)}).",
            < 0 => $"{by} задолженность в пользу {data.Buyer.Name} составляет {FormKit.Sum(-data.Closing)} руб. ({RuWords.Money(-data.Closing)}).",
            _ => by + " задолженность отсутствует.",
        };
    }

    /// <summary>
    /// The table has six seller columns and four buyer columns. The local Line function must emit
    /// exactly ten cells per row, or every later cell shifts into the wrong column.
    /// </summary>
    private void Table(IContainer container) =>
        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(46);
                c.RelativeColumn(2.2f);
                c.RelativeColumn(1.4f);
                c.ConstantColumn(64);
                c.ConstantColumn(56);
                c.ConstantColumn(56);
                c.ConstantColumn(46);
                c.RelativeColumn(1.0f);
                c.ConstantColumn(52);
                c.ConstantColumn(52);
            });

            // The header rows repeat on each page the table spans. The spans of 6 and 4 in the
            // first row must add up to the ten captions in the second row.
            table.Header(h =>
            {
                h.Cell().ColumnSpan(6).Element(FormKit.Head).Text("По данным " + data.Seller.Name + ", руб.").Bold();
                h.Cell().ColumnSpan(4).Element(FormKit.Head).Text("По данным " + data.Buyer.Name + ", руб.").Bold();
                foreach (var caption in
                    new[] { "Дата", "Документ", "Автомобиль", "Госномер", "Дебет", "Кредит",
                            "Дата", "Документ", "Дебет", "Кредит" })
                    h.Cell().Element(FormKit.Head).Text(caption).Bold();
            });

            // The opening balance is split by sign. Opening = -150000 gives debit 0 and credit
            // 150000, and Line leaves the zero debit cell blank.
            Line(null, $"Сальдо на {data.From:dd.MM.yyyy}", Math.Max(0, data.Opening), Math.Max(0, -data.Opening), bold: true);

            // Only document rows pass the line object, which fills the car, plate, note and detail
            // cells.
            foreach (var line in data.Lines)
                Line(line.Date.ToString("dd.MM.yyyy"), line.Document, line.Debit, line.Credit, line: line);

            // The turnover row prints the period totals stored in the record and does not sum them
            // from Lines.
            Line(null, "Обороты за период", data.Debit, data.Credit, bold: true);
            Line(null, $"Сальдо на {data.To:dd.MM.yyyy}", Math.Max(0, data.Closing), Math.Max(0, -data.Closing), bold: true);

            // Summary rows pass no line, so their car and plate cells stay empty. A null, zero or
            // negative amount renders as a blank cell.
            void Line(string? date, string what, long? debit, long? credit, bool bold = false, ReconciliationLine? line = null)
            {
                table.Cell().Element(FormKit.Grid).Text(date ?? "");
                table.Cell().Element(FormKit.Grid).Column(s =>
                {
                    var text = s.Item().Text(what);
                    if (bold)
                        text.Bold();
                    // Details print in a smaller font under the document name, and only when
                    // present.
                    if (line?.Details is { } details)
                        s.Item().PaddingTop(1).Text(details).FontSize(6.5f);
                });
                table.Cell().Element(FormKit.Grid).Column(s =>
                {
                    s.Item().Text(line?.Car ?? "");
                    if (line?.CarNote is { } note)
                        s.Item().PaddingTop(1).Text(note).FontSize(6.5f);
                });
                table.Cell().Element(FormKit.Grid).Text(line?.Plate ?? "");
                table.Cell().Element(FormKit.Grid).AlignRight().Text(debit is > 0 ? FormKit.Sum(debit.Value) : "");
                table.Cell().Element(FormKit.Grid).AlignRight().Text(credit is > 0 ? FormKit.Sum(credit.Value) : "");
                // Four empty cells for the buyer's date, document, debit and credit complete the
                // ten-cell row.
                for (var i = 0; i < 4; i++)
                    table.Cell().Element(FormKit.Grid).Text("");
            }
        });
}
