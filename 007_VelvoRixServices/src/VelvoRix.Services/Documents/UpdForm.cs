/*
 * Renders a closing document with QuestPDF as a landscape A4 page, in one of two variants: a
 * universal transfer document (УПД) or a plain invoice (счет-фактура). Compose stacks a legal
 * note, Heading, Table and Signatures, and adds Transfer only for the УПД variant. Every section
 * reads the same ClosingDocument and Kind, both fixed in the constructor, so rendering changes no
 * state. The variant flag adds a status column on the left of the heading and the signatures, an
 * item-code column in the table, and the transfer block.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelvoRix.Services.Documents;

/// <summary>
/// УПД и счет-фактура по приложению № 1 к Постановлению № 1137 (в редакции № 26)
/// – альбомный A4, шапка с реквизитами, таблица с нумерацией граф и блок подписей.
/// </summary>
internal sealed class UpdForm : IDocument
{
    /// <summary>
    /// Picks the variant. Upd adds the status panel, the code column "Б", the sheet count and the
    /// transfer section; Invoice leaves all of them out.
    /// </summary>
    public enum Kind { Upd, Invoice }

    /// <summary>
    /// The source of every value printed on the form, from parties and lines to totals and signers.
    /// It is only read, never changed.
    /// </summary>
    private readonly ClosingDocument doc;
    private readonly Kind kind;

    public UpdForm(ClosingDocument doc, Kind kind)
    {
        this.doc = doc;
        this.kind = kind;
    }

    /// <summary>
    /// Every variant-dependent branch in the layout tests this property, so a third Kind value
    /// would fall into the invoice layout everywhere.
    /// </summary>
    private bool IsUpd => kind == Kind.Upd;

    /// <summary>
    /// The title combines the variant with the number and the short date; a document numbered 15
    /// gets "УПД № 15 от dd.MM.yyyy". The author is the seller's name.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = (IsUpd ? "УПД" : "Счет-фактура") + $" № {doc.Number} от {doc.Date:dd.MM.yyyy}",
        Author = doc.Seller.Name,
        Creator = "АвтоПост",
    };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.Margin(8, Unit.Millimetre);
            // Sets the base text style that every Text call on the page inherits, unless a call
            // overrides it, such as FontSize(5.5f) on the legal note.
            page.DefaultTextStyle(t => FormKit.FormText(t));

            page.Content().Column(
                column =>
                {
                    // The legal note is kept right-aligned in a narrow 330-point box at a tiny
                    // size, so it wraps into a compact block in the corner.
                    column.Item().AlignRight().Width(330).Text(
                        "Приложение № 1 к постановлению Правительства Российской Федерации от 26 декабря 2011 г. № 1137 " +
                        "(в редакции постановления Правительства Российской Федерации от 23 января 2026 г. № 26)").FontSize(5.5f);
                    column.Item().PaddingTop(2).Element(Heading);
                    column.Item().PaddingTop(3).Element(Table);
                    column.Item().PaddingTop(3).Element(Signatures);
                    // The transfer (acceptance) section belongs only to the УПД; the invoice ends
                    // after the signatures.
                    if (IsUpd)
                        column.Item().PaddingTop(3).Element(Transfer);
                });
        });
    }

    // Шапка : в УПД слева – наименование документа и статус, справа – реквизиты документа.

    private void Heading(IContainer container)
    {
        container.Row(row =>
        {
            // The УПД reserves a fixed 92-point left column. The requisites column then gets a
            // left border and padding, and these collapse to zero for the invoice.
            if (IsUpd)
            {
                row.ConstantItem(92).PaddingRight(6).Column(left =>
                {
                    left.Item().Text("Универсальный передаточный документ").FontSize(9).Bold();
                    left.Item().PaddingTop(8).Row(r =>
                    {
                        r.AutoItem().AlignMiddle().PaddingRight(4).Text("Статус:");
                        // The status box shows "1" when the document carries VAT and "2"
                        // otherwise, matching the two legend lines printed beneath it.
                        r.ConstantItem(22).Height(15).Border(0.8f).AlignCenter().AlignMiddle()
                            .Text(doc.WithVat ? "1" : "2").FontSize(10).Bold();
                    });
                    left.Item().PaddingTop(8).Text("1 – счет-фактура и передаточный документ (акт)").FontSize(6);
                    left.Item().PaddingTop(2).Text("2 – передаточный документ (акт)").FontSize(6);
                });
            }

            row.RelativeItem().BorderLeft(IsUpd ? 0.8f : 0).PaddingLeft(IsUpd ? 6 : 0).Column(c =>
            {
                c.Spacing(0.4f);
                // Each field takes a label, a value and a code in parentheses that matches the
                // form's numbering. The first field keeps the call's defaults, and the rest pass
                // 128 or a wider number plus false.
                FormKit.Field(c, IsUpd ? "Счет-фактура №" : "СЧЕТ-ФАКТУРА №",
                    $"{doc.Number} от {RuDates.Long(doc.Date)}", "(1)");
                // Fields the system does not track are printed with dash placeholders, so the form
                // still shows every mandatory line.
                FormKit.Field(c, "Исправление №", "— от —", "(1а)", 128, false);
                FormKit.Field(c, "Продавец", doc.Seller.Name, "(2)", 128, false);
                FormKit.Field(c, "Адрес", doc.Seller.Address ?? "—", "(2а)", 128, false);
                FormKit.Field(c, "ИНН/КПП продавца", doc.Seller.InnKpp, "(2б)", 128, false);
                // The consignor and consignee are filled only when the document has goods parts; a
                // services-only document prints "—" for both.
                FormKit.Field(c, "Грузоотправитель и его адрес", doc.HasParts ? "он же" : "—", "(3)",
                    128, false);
                FormKit.Field(c, "Грузополучатель и его адрес",
                    doc.HasParts ? string.Join(", ", new[] { doc.Buyer.Name, doc.Buyer.Address }.Where(s => !string.IsNullOrWhiteSpace(s)))
                                 : "—",
                    "(4)", 128, false);
                FormKit.Field(c, "К платежно-расчетному документу", "№ — от —", "(5)", 128, false);
                FormKit.Field(c, "Документ об отгрузке", ShipmentDocuments(), "(5а)", 128, false);
                FormKit.Field(c, "К счету-фактуре (счетам-фактурам), выставленному (выставленным) при " +
                        "получении оплаты, частичной оплаты или иных платежей в счет предстоящих поставок " +
                        "товаров (выполнения работ, оказания услуг), передачи имущественных прав",
                    "№ — от —, исправление № — от —", "(5б)", 420, false);
                FormKit.Field(c, "Покупатель", doc.Buyer.Name, "(6)", 128, false);
                FormKit.Field(c, "Адрес", doc.Buyer.Address ?? "—", "(6а)", 128, false);
                FormKit.Field(c, "ИНН/КПП покупателя", doc.Buyer.InnKpp, "(6б)", 128, false);
                FormKit.Field(c, "Валюта: наименование, код", "Российский рубль, 643", "(7)", 128, false);
                FormKit.Field(c, "Идентификатор государственного контракта, договора (соглашения) " +
                        "(при наличии)", "—", "(8)", 300, false);
            });
        });
    }

    /// <summary>
    /// Builds the shipment-document reference for field (5а). The УПД points to its own line range:
    /// three lines give "№ п/п 1–3 № &lt;number&gt; от &lt;date&gt;". The invoice instead lists an
    /// act for works and a waybill for parts, joined by "; ". When it has neither, the result is an
    /// empty string.
    /// </summary>
    private string ShipmentDocuments()
    {
        if (IsUpd)
            return $"№ п/п 1–{doc.Lines.Count} № {doc.Number} от {doc.Date:dd.MM.yyyy}";
        var parts = new List<string>();
        if (doc.HasWorks) parts.Add($"Акт № {doc.Number} от {doc.Date:dd.MM.yyyy}");
        if (doc.HasParts) parts.Add($"Товарная накладная № {doc.Number} от {doc.Date:dd.MM.yyyy}");
        return string.Join("; ", parts);
    }

    // Основная таблица : заголовок с формулировками граф и строка с их номерами (1 … 14),
    // как в приложении № 1. В УПД добавлена графа с кодом товара.

    private void Table(IContainer container)
    {
        // The column definitions, header cells, data cells and totals cells must all add up to the
        // same width. That is 19 columns for the invoice and 20 for the УПД, because cells are
        // placed in order into the next free slot.
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(16);
                // The extra 46-point column holds the item code (article) and exists only in the
                // УПД.
                if (IsUpd) columns.ConstantColumn(46);
                // The name column is the only relative one, so it absorbs whatever width the fixed
                // columns leave over.
                columns.RelativeColumn();
                columns.ConstantColumn(28);
                columns.ConstantColumn(22);
                columns.ConstantColumn(28);
                columns.ConstantColumn(34);
                columns.ConstantColumn(46);
                columns.ConstantColumn(50);
                columns.ConstantColumn(30);
                columns.ConstantColumn(30);
                columns.ConstantColumn(46);
                columns.ConstantColumn(50);
                columns.ConstantColumn(22);
                columns.ConstantColumn(34);
                columns.ConstantColumn(48);
                columns.ConstantColumn(20);
                columns.ConstantColumn(26);
                columns.ConstantColumn(34);
                columns.ConstantColumn(38);
            });

            table.Header(h =>
            {
                // First header row: single-column titles span two rows, while the three grouped
                // titles span two columns. These groups are the unit, the country of origin and
                // the traceability unit.
                FormKit.HeadText(h.Cell().RowSpan(2), "№ п/п");
                if (IsUpd) FormKit.HeadText(h.Cell().RowSpan(2), "Код товара/ работ, услуг");
                FormKit.HeadText(h.Cell().RowSpan(2), "Наименование товара (описание выполненных " +
                    "работ, оказанных услуг), имущественного права");
                FormKit.HeadText(h.Cell().RowSpan(2), "Код вида товара");
                FormKit.HeadText(h.Cell().ColumnSpan(2), "Единица измерения");
                FormKit.HeadText(h.Cell().RowSpan(2), "Количество (объем)");
                FormKit.HeadText(h.Cell().RowSpan(2), "Цена (тариф) за единицу измерения");
                FormKit.HeadText(h.Cell().RowSpan(2), "Стоимость товаров (работ, услуг), " +
                    "имущественных прав без налога – всего");
                FormKit.HeadText(h.Cell().RowSpan(2), "В том числе сумма акциза");
                FormKit.HeadText(h.Cell().RowSpan(2), "Налоговая ставка");
                FormKit.HeadText(h.Cell().RowSpan(2), "Сумма налога, предъявляемая покупателю");
                FormKit.HeadText(h.Cell().RowSpan(2), "Стоимость товаров (работ, услуг), имущественных " +
                    "прав с налогом – всего");
                FormKit.HeadText(h.Cell().ColumnSpan(2), "Страна происхождения товара");
                FormKit.HeadText(h.Cell().RowSpan(2), "Регистрационный номер декларации на товары или " +
                    "регистрационный номер партии товара, подлежащего прослеживаемости");
                FormKit.HeadText(h.Cell().ColumnSpan(2), "Количественная единица измерения товара, " +
                    "используемая в целях осуществления прослеживаемости");
                FormKit.HeadText(h.Cell().RowSpan(2), "Количество товара, подлежащего прослеживаемости, " +
                    "в количественной единице измерения товара, используемой в целях осуществления " +
                    "прослеживаемости");
                FormKit.HeadText(h.Cell().RowSpan(2), "Стоимость товара, подлежащего прослеживаемости, " +
                    "без налога на добавленную стоимость, в рублях и копейках");

                // Second header row: these six cells fill the slots left under the three
                // two-column titles, as code and name pairs in the same left-to-right order.
                FormKit.HeadText(h.Cell(), "код");
                FormKit.HeadText(h.Cell(), "условное обозначение (национальное)");
                FormKit.HeadText(h.Cell(), "цифровой код");
                FormKit.HeadText(h.Cell(), "краткое наименование");
                FormKit.HeadText(h.Cell(), "код");
                FormKit.HeadText(h.Cell(), "условное обозначение");

                // The column-number row needs exactly one label per column: 20 for the УПД,
                // including "Б" for the code column, and 19 for the invoice.
                foreach (var n in IsUpd
                             ? new[] { "1", "Б", "1а", "1б", "2", "2а", "3", "4", "5", "6", "7", "8", "9", "10", "10а", "11", "12", "12а", "13", "14" }
                             : new[] { "1", "1а", "1б", "2", "2а", "3", "4", "5", "6", "7", "8", "9", "10", "10а", "11", "12", "12а", "13", "14" })
                    FormKit.NumberText(h.Cell(), n);
            });

            // Each line emits exactly as many cells as there are columns, so adding or removing a
            // cell here shifts every later cell.
            foreach (var line in doc.Lines)
            {
                FormKit.Center(table.Cell(), line.Number.ToString());
                if (IsUpd) FormKit.Left(table.Cell(), line.Article ?? "—");
                // In the УПД the article already has its own column, so the name is rebuilt
                // without it. The invoice prints the line's FullName.
                FormKit.Left(table.Cell(), IsUpd ? NameWithoutArticle(line) : line.FullName);
                FormKit.Center(table.Cell(), "—");
                // The unit code "0000" is shown as a dash instead of a number.
                FormKit.Center(table.Cell(), line.Unit.Code == "0000" ? "—" : line.Unit.Code);
                FormKit.Center(table.Cell(), line.Unit.Name);
                FormKit.Right(table.Cell(), FormKit.Quantity(line.Quantity));
                FormKit.Right(table.Cell(), FormKit.Sum(line.PriceNet));
                FormKit.Right(table.Cell(), FormKit.Sum(line.Net));
                FormKit.Center(table.Cell(), "без акциза");
                FormKit.Center(table.Cell(), doc.RateText);
                // Without VAT, the tax cell reads "без НДС" rather than a zero sum; the totals row
                // below does the same.
                FormKit.Right(table.Cell(), doc.WithVat ? FormKit.Sum(line.Vat) : "без НДС");
                FormKit.Right(table.Cell(), FormKit.Sum(line.Gross));
                // Seven dashes fill the country, declaration and traceability columns, which lines
                // never populate.
                for (var i = 0; i < 7; i++)
                    FormKit.Center(table.Cell(), "—");
            }

            // The totals caption spans every column before the net-cost column: 7 in the invoice
            // (№ through price) and 8 in the УПД with its code column.
            FormKit.Grid(table.Cell().ColumnSpan((uint)(IsUpd ? 8 : 7))).Text("Всего к оплате (9)").Bold();
            FormKit.Grid(table.Cell()).AlignRight().Text(FormKit.Sum(doc.NetTotal)).Bold();
            // The "X" spans the excise and tax-rate columns, which have no total.
            FormKit.Center(table.Cell().ColumnSpan(2), "X");
            FormKit.Grid(table.Cell()).AlignRight().Text(doc.WithVat ? FormKit.Sum(doc.VatTotal) : "без НДС").Bold();
            FormKit.Grid(table.Cell()).AlignRight().Text(FormKit.Sum(doc.GrossTotal)).Bold();
            // An empty seven-column cell completes the totals row under the country and
            // traceability columns, so the row fills the full width.
            table.Cell().ColumnSpan(7).Element(_ => { });
        });
    }

    /// <summary>
    /// Work lines use only Name. Other kinds join Name and Brand, skipping blanks, so a null Brand
    /// leaves Name alone. Tail is then appended in both cases with no separator.
    /// </summary>
    private static string NameWithoutArticle(DocumentLine line) =>
        (line.Kind == LineKind.Work ? line.Name : string.Join(" ", new[] { line.Name, line.Brand }.Where(s => !string.IsNullOrWhiteSpace(s)))) +
        line.Tail;

    private void Signatures(IContainer container)
    {
        container.Row(row =>
        {
            if (IsUpd)
            {
                // TotalPages is filled in by QuestPDF at render time, so the sheet count matches
                // the final layout.
                row.ConstantItem(92).PaddingRight(6).Text(t =>
                {
                    t.Span("Документ составлен на ");
                    t.TotalPages();
                    t.Span(" листах");
                });
            }

            // The seller's kind decides which signature row carries names. A company fills the
            // head and chief-accountant names; any other kind fills the entrepreneur row and its
            // registration.
            var company = doc.Seller.Kind == PartyKind.Company;
            row.RelativeItem().BorderLeft(IsUpd ? 0.8f : 0).PaddingLeft(IsUpd ? 6 : 0).Column(c =>
            {
                c.Item().Row(r =>
                {
                    r.ConstantItem(110).Text("Руководитель организации или иное уполномоченное лицо");
                    // Signature slots are always left blank (null value) for handwriting, and only
                    // the name slots get text.
                    FormKit.Blank(r.RelativeItem(), null, "(подпись)");
                    r.ConstantItem(6);
                    FormKit.Blank(r.RelativeItem(1.5f), company ? doc.SignerName : null, "(ф.и.о.)");
                    r.ConstantItem(20);
                    r.ConstantItem(110).Text("Главный бухгалтер или иное уполномоченное лицо");
                    FormKit.Blank(r.RelativeItem(), null, "(подпись)");
                    r.ConstantItem(6);
                    FormKit.Blank(r.RelativeItem(1.5f), company ? doc.ChiefAccountant : null, "(ф.и.о.)");
                });

                c.Item().PaddingTop(4).Row(r =>
                {
                    r.ConstantItem(110).Text("Индивидуальный предприниматель или иное уполномоченное лицо");
                    FormKit.Blank(r.RelativeItem(), null, "(подпись)");
                    r.ConstantItem(6);
                    FormKit.Blank(r.RelativeItem(1.5f), company ? null : doc.SignerName, "(ф.и.о.)");
                    r.ConstantItem(20);
                    // The wide registration slot is weighted 3.2 against the others, so its long
                    // caption fits.
                    FormKit.Blank(r.RelativeItem(3.2f), company ? null : EntrepreneurRegistration(),
                        "(основной государственный регистрационный номер индивидуального предпринимателя и дата присвоения такого номера)");
                });
            });
        });
    }

    /// <summary>
    /// Returns "ОГРНИП &lt;ogrn&gt; от &lt;date&gt;" when both the number and its date exist,
    /// "ОГРНИП &lt;ogrn&gt;" when the date is missing, and null without a number, which leaves the
    /// slot blank.
    /// </summary>
    private string? EntrepreneurRegistration() =>
        doc.Seller.Ogrn is { } ogrn
            ? doc.Seller.OgrnDate is { } date ? $"ОГРНИП {ogrn} от {date:dd.MM.yyyy}" : $"ОГРНИП {ogrn}"
            : null;

    /// <summary>
    /// Two columns for handing over and receiving, with lines tagged [8] through [19]. The seller's
    /// side is filled from the document, and the buyer's side stays blank for completion on
    /// receipt.
    /// </summary>
    private void Transfer(IContainer container)
    {
        container.BorderTop(0.8f).PaddingTop(2).Column(c =>
        {
            c.Spacing(1);
            c.Item().Element(x => Labeled(x, "Основание передачи (сдачи) / получения (приемки)",
                doc.Basis, "(договор; доверенность и др.)", "[8]"));
            c.Item().Element(x => Labeled(x, "Данные о транспортировке и грузе", "—",
                "(транспортная накладная, поручение экспедитору, экспедиторская / складская расписка и др. / масса нетто/ брутто груза, " +
                "если не приведены ссылки на транспортные документы, содержащие эти сведения)", "[9]"));

            c.Item().Row(row =>
            {
                row.RelativeItem().PaddingRight(8).Column(left =>
                {
                    left.Spacing(1);
                    left.Item().Text("Товар (груз) передал / услуги, результаты работ, права сдал");
                    left.Item().Row(r =>
                    {
                        // The seller signs both the handover [10] and the responsibility line [13]
                        // with the same position and name.
                        FormKit.Signature(r.RelativeItem(), doc.SignerPosition, doc.SignerName);
                        r.ConstantItem(20).AlignRight().Text("[10]");
                    });
                    left.Item().Row(r =>
                    {
                        r.ConstantItem(130).Text("Дата отгрузки, передачи (сдачи)");
                        // The shipment date is the document date, printed in the quoted long form,
                        // while the receipt date [16] is a blank template to be written by hand.
                        r.RelativeItem().Text(RuDates.Quoted(doc.Date));
                        r.ConstantItem(20).AlignRight().Text("[11]");
                    });
                    left.Item().Text("Иные сведения об отгрузке, передаче");
                    left.Item().Row(r =>
                    {
                        // The vehicle appears as "Автомобиль: …" only when CarText is set;
                        // otherwise the slot stays blank under its caption.
                        FormKit.Blank(r.RelativeItem(), doc.CarText == null ? null : "Автомобиль: " + doc.CarText,
                            "(ссылки на неотъемлемые приложения, сопутствующие документы, иные документы и т.п.)");
                        r.ConstantItem(20).AlignRight().Text("[12]");
                    });
                    left.Item().Text("Ответственный за правильность оформления факта хозяйственной жизни");
                    left.Item().Row(r =>
                    {
                        FormKit.Signature(r.RelativeItem(), doc.SignerPosition, doc.SignerName);
                        r.ConstantItem(20).AlignRight().Text("[13]");
                    });
                    left.Item().Text("Наименование экономического субъекта – составителя документа " +
                                     "(в т.ч. комиссионера / агента)");
                    left.Item().Row(r =>
                    {
                        FormKit.Blank(r.RelativeItem(),
                            doc.Seller.Name + ", ИНН/КПП " + doc.Seller.InnKpp,
                            "(может не заполняться при проставлении печати в М.П., может быть указан ИНН / КПП)");
                        r.ConstantItem(20).AlignRight().Text("[14]");
                    });
                    left.Item().Text("М.П.");
                });

                row.RelativeItem().BorderLeft(0.8f).PaddingLeft(8).Column(right =>
                {
                    right.Spacing(1);
                    right.Item().Text("Товар (груз) получил / услуги, результаты работ, права принял");
                    right.Item().Row(r =>
                    {
                        // Passing null position and name leaves the buyer's signature lines empty.
                        FormKit.Signature(r.RelativeItem(), null, null);
                        r.ConstantItem(20).AlignRight().Text("[15]");
                    });
                    right.Item().Row(r =>
                    {
                        r.ConstantItem(130).Text("Дата получения (приемки)");
                        r.RelativeItem().Text("«____» ______________ 20___ г.");
                        r.ConstantItem(20).AlignRight().Text("[16]");
                    });
                    right.Item().Text("Иные сведения о получении, приемке");
                    right.Item().Row(r =>
                    {
                        FormKit.Blank(r.RelativeItem(), null,
                            "(информация о наличии/отсутствии претензии; ссылки на неотъемлемые приложения, и другие документы и т.п.)");
                        r.ConstantItem(20).AlignRight().Text("[17]");
                    });
                    right.Item().Text("Ответственный за правильность оформления факта хозяйственной жизни");
                    right.Item().Row(r =>
                    {
                        FormKit.Signature(r.RelativeItem(), null, null);
                        r.ConstantItem(20).AlignRight().Text("[18]");
                    });
                    right.Item().Text("Наименование экономического субъекта – составителя документа");
                    right.Item().Row(r =>
                    {
                        FormKit.Blank(r.RelativeItem(),
                            doc.Buyer.Name + ", ИНН/КПП " + doc.Buyer.InnKpp,
                            "(может не заполняться при проставлении печати в М.П., может быть указан ИНН / КПП)");
                        r.ConstantItem(20).AlignRight().Text("[19]");
                    });
                    right.Item().Text("М.П.");
                });
            });
        });
    }

    /// <summary>
    /// Lays out one labelled line: a 190-point label aligned to the bottom of the row, a blank with
    /// a caption taking the rest of the width, and a 20-point right-aligned code such as "[8]".
    /// </summary>
    private static void Labeled(IContainer container, string label, string value, string caption, string code)
    {
        container.Row(r =>
        {
            r.ConstantItem(190).AlignBottom().Text(label);
            FormKit.Blank(r.RelativeItem(), value, caption);
            r.ConstantItem(20).AlignRight().Text(code);
        });
    }
}
