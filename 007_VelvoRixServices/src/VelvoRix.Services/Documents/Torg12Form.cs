/*
 * Renders the unified ТОРГ-12 goods waybill for the work order's parts on landscape A4 pages in 7
 * pt form text. `Compose` first takes the parts into one list and reuses it for the table, the
 * record count and the sums. The page stacks the party fields, the title, the table built by the
 * local `Table` function, the totals in words and two signature columns. The table header and its
 * row of column numbers repeat on every page, and the footer prints "page X of Y".
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Товарная накладная по унифицированной форме № ТОРГ-12 — запчасти наряда.
/// Альбомный A4: стороны и основание, таблица с номерами граф (шапка — на каждом листе), итоги и подписи.
/// </summary>
internal sealed class Torg12Form(ClosingDocument doc) : IDocument
{
    /// <summary>
    /// The PDF title uses the same number and date as the heading printed on the page.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Товарная накладная № {doc.Number} от {doc.Date:dd.MM.yyyy}",
        Author = doc.Seller.Name,
        Creator = "АвтоПост",
    };

    public void Compose(IDocumentContainer container)
    {
        // The parts are materialised once, because the table, the record count and four sums each
        // enumerate them again.
        var parts = doc.Parts.ToList();
        container.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.Margin(8, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FormText());

            page.Content().Column(c =>
            {
                c.Spacing(2);
                c.Item().AlignRight().Text("Унифицированная форма № ТОРГ-12. Утверждена постановлением Госкомстата России " +
                                           "от 25.12.98 № 132. Форма по ОКУД 0330212").FontSize(6);
                // All party fields use a 110 pt label, no column code and plain weight (`strong:
                // false`). Consignor and supplier show the seller with bank details, while
                // consignee and payer show the buyer without them.
                FormKit.Field(c, "Грузоотправитель", doc.Seller.Details(bank: true), "", 110, false);
                FormKit.Field(c, "Грузополучатель", doc.Buyer.Details(), "", 110, false);
                FormKit.Field(c, "Поставщик", doc.Seller.Details(bank: true), "", 110, false);
                FormKit.Field(c, "Плательщик", doc.Buyer.Details(), "", 110, false);
                FormKit.Field(c, "Основание", doc.Basis, "", 110, false);
                c.Item().PaddingVertical(4).AlignCenter()
                    .Text($"ТОВАРНАЯ НАКЛАДНАЯ № {doc.Number} от {doc.Date:dd.MM.yyyy}").Bold().FontSize(10);
                c.Item().Element(Table);

                // The count is spelled out in words, and the noun form is picked by
                // `RuWords.Plural` from three forms according to the count.
                c.Item().PaddingTop(4).Text("Товарная накладная имеет приложение на ____ листах и содержит " +
                                            RuWords.Number(parts.Count) + " " + RuWords.Plural(parts.Count, "порядковый номер",
                                                "порядковых номера", "порядковых номеров") + " записей");
                // The words cover the sum of `Gross` over the parts only, not the whole document.
                c.Item().Text("Всего отпущено на сумму: " + RuWords.Money(parts.Sum(l => l.Gross))).Bold();

                c.Item().PaddingTop(6).Row(row =>
                {
                    row.RelativeItem().Column(s =>
                    {
                        s.Spacing(4);
                        s.Item().Text("Отпуск груза разрешил").SemiBold();
                        // Both the "release authorised" and "release performed" lines are filled
                        // with the same signer's position and name.
                        s.Item().Signature(doc.SignerPosition, doc.SignerName);
                        s.Item().Text("Главный (старший) бухгалтер").SemiBold();
                        s.Item().Signature(null, doc.ChiefAccountant);
                        s.Item().Text("Отпуск груза произвел").SemiBold();
                        s.Item().Signature(doc.SignerPosition, doc.SignerName);
                        s.Item().Text($"М.П.   {RuDates.Quoted(doc.Date)}");
                    });
                    row.ConstantItem(20);
                    row.RelativeItem().Column(s =>
                    {
                        s.Spacing(4);
                        s.Item().Text("Груз принял").SemiBold();
                        // The receiving side gets empty signature blanks and a blank date for
                        // filling in by hand.
                        s.Item().Signature(null, null);
                        s.Item().Text("Груз получил грузополучатель").SemiBold();
                        s.Item().Signature(null, null);
                        s.Item().Text("М.П.   «____» ______________ 20___ г.");
                    });
                });
            });

            page.Footer().AlignRight().Text(t =>
            {
                t.Span("Страница ");
                t.CurrentPageNumber();
                t.Span(" из ");
                t.TotalPages();
            });
        });

        // This local function is declared after its use in `Element(Table)`, which C# allows. It
        // captures `parts` and `doc`.
        void Table(IContainer x) => x.Table(table =>
        {
            // There are 11 columns, matching the printed column numbers 1–11. Only the name column
            // stretches; the rest have fixed widths.
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(22);
                columns.RelativeColumn();
                columns.ConstantColumn(60);
                columns.ConstantColumn(30);
                columns.ConstantColumn(28);
                columns.ConstantColumn(42);
                columns.ConstantColumn(56);
                columns.ConstantColumn(62);
                columns.ConstantColumn(36);
                columns.ConstantColumn(56);
                columns.ConstantColumn(66);
            });

            // The first header row has eight cells whose spans add up to 11 columns. The six
            // captions that follow fall into the cells left free by the row spans: goods name and
            // code, unit name and ОКЕИ code, and VAT rate and amount. The number row then fills
            // all 11.
            table.Header(h =>
            {
                FormKit.HeadText(h.Cell().RowSpan(2), "Номер по порядку");
                FormKit.HeadText(h.Cell().ColumnSpan(2), "Товар");
                FormKit.HeadText(h.Cell().ColumnSpan(2), "Единица измерения");
                FormKit.HeadText(h.Cell().RowSpan(2), "Количество (масса нетто)");
                FormKit.HeadText(h.Cell().RowSpan(2), "Цена, руб. коп.");
                FormKit.HeadText(h.Cell().RowSpan(2), "Сумма без учета НДС, руб. коп.");
                FormKit.HeadText(h.Cell().ColumnSpan(2), "НДС");
                FormKit.HeadText(h.Cell().RowSpan(2), "Сумма с учетом НДС, руб. коп.");
                foreach (var caption in new[] { "наименование, характеристика", "код", "наименование", "код по ОКЕИ",
                             "ставка, %", "сумма, руб. коп." })
                    FormKit.HeadText(h.Cell(), caption);
                for (var n = 1; n <= 11; n++)
                    FormKit.NumberText(h.Cell(), n.ToString());
            });

            foreach (var line in parts)
            {
                FormKit.Center(table.Cell(), line.Number.ToString());
                FormKit.Left(table.Cell(), line.FullName);
                FormKit.Center(table.Cell(), line.Article ?? "—");
                FormKit.Center(table.Cell(), line.Unit.Name);
                // `OkeiUnit.For` gives code "0000" to an unknown unit, and such a unit shows a
                // dash instead of the code.
                FormKit.Center(table.Cell(), line.Unit.Code == "0000" ? "—" : line.Unit.Code);
                FormKit.Right(table.Cell(), FormKit.Quantity(line.Quantity));
                FormKit.Right(table.Cell(), FormKit.Sum(line.PriceNet));
                FormKit.Right(table.Cell(), FormKit.Sum(line.Net));
                // The rate text is printed even when there is no VAT; only the VAT amount switches
                // to a dash.
                FormKit.Center(table.Cell(), doc.RateText);
                FormKit.Right(table.Cell(), doc.WithVat ? FormKit.Sum(line.Vat) : "—");
                FormKit.Right(table.Cell(), FormKit.Sum(line.Gross));
            }

            // The label spans the first five columns (number to ОКЕИ code), so the sums that
            // follow line up under quantity, net, VAT and gross. "X" fills the price and rate
            // columns.
            FormKit.Grid(table.Cell().ColumnSpan(5)).AlignRight().Text("Всего по накладной").Bold();
            FormKit.Grid(table.Cell()).AlignRight().Text(FormKit.Quantity(parts.Sum(l => l.Quantity))).Bold();
            FormKit.Center(table.Cell(), "X");
            FormKit.Grid(table.Cell()).AlignRight().Text(FormKit.Sum(parts.Sum(l => l.Net))).Bold();
            FormKit.Center(table.Cell(), "X");
            FormKit.Grid(table.Cell()).AlignRight().Text(doc.WithVat ? FormKit.Sum(parts.Sum(l => l.Vat)) : "—").Bold();
            FormKit.Grid(table.Cell()).AlignRight().Text(FormKit.Sum(parts.Sum(l => l.Gross))).Bold();
        });
    }
}
