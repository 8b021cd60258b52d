/*
 * Builds a printable A4 work order PDF with QuestPDF. Compose fixes the page size, margins, base 9
 * pt text style and a footer. It then hands the header and body to private composer methods, which
 * read only the fields set once in the constructor. Content stacks the customer and vehicle side
 * by side, then the works and parts tables, totals, terms, recommendations, signatures and an
 * optional QR block. The static helpers Labeled and Join drop blank values, so missing requisites
 * leave no stray labels or separators.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Unit = QuestPDF.Infrastructure.Unit;

namespace VelvoRix.Services.Printing;

/// <summary>Заказ-наряд. Шапка организации (юрлицо/ИП: ИНН, КПП, ОГРН/ОГРНИП, адрес;
/// частный мастер: «Мастер» — ФИО), заказчик, автомобиль, расшифровка работ и запчастей,
/// итоги со скидками и оплатой, подписи.
/// Общие куски QuestPDF — в PdfSetup: базовый шрифт.</summary>
internal sealed class WorkOrderDocument : IDocument
{
    /// <summary>
    /// Shared by the thin body-cell borders and the rule above the Итого row, so both draw in the
    /// same colour.
    /// </summary>
    private static readonly QuestPDF.Infrastructure.Color GridColor = Colors.Grey.Lighten1;

    private readonly WorkOrder _order;
    private readonly Organization _org;
    /// <summary>
    /// Optional image. When null, the header has no logo column and the requisites lose their left
    /// padding.
    /// </summary>
    private readonly byte[]? _logo;
    private readonly string _terms;
    private readonly string _paymentTerms;
    private readonly DateTime _printedAt;
    /// <summary>
    /// When null, the QR block at the end of the content is not drawn.
    /// </summary>
    private readonly string? _subscribeLink;
    /// <summary>
    /// Photo count passed to WorkOrderPrintService.PhotosLine. The default is 0.
    /// </summary>
    private readonly int _photos;

    public WorkOrderDocument(WorkOrder order, Organization organization, byte[]? logo, string terms,
        string paymentTerms, DateTime printedAt, string? subscribeLink = null, int photos = 0)
    {
        _order = order;
        _org = organization;
        _logo = logo;
        _terms = terms;
        _paymentTerms = paymentTerms;
        _printedAt = printedAt;
        _subscribeLink = subscribeLink;
        _photos = photos;
    }

    /// <summary>
    /// The title uses the same order Id that the header prints as the document heading.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Заказ-наряд № {_order.Id}",
        Author = _org.Name,
        Creator = "АвтоПост"
    };

    public void Compose(IDocumentContainer container)
    {
        container
            .Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(12, Unit.Millimetre);
                // Sets the 9 pt base style for the page; individual items raise or lower the size
                // from there.
                page.DefaultTextStyle(t => PdfSetup.Base(t, 9));

                page.Header().Element(Header);
                page.Content().PaddingTop(8).Element(Content);
                // Repeated on every page. The left half shows the print time; the right half shows
                // "Страница N из M", with the numbers filled in by QuestPDF during layout.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"Напечатано {_printedAt:dd.MM.yyyy HH:mm}")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Darken1));
                        t.Span("Страница ");
                        t.CurrentPageNumber();
                        t.Span(" из ");
                        t.TotalPages();
                    });
                });
            });
    }

    private void Header(IContainer container) => container.Column(column =>
    {
        column.Item().Row(row =>
        {
            if (_logo != null)
                row.ConstantItem(90).Height(55).AlignMiddle().Image(_logo).FitArea();
            // The 10-point left gap is applied only when a logo occupies the first column, so text
            // without a logo starts at the margin.
            row.RelativeItem().PaddingLeft(_logo == null ? 0 : 10).Column(c =>
            {
                // Under the name, a private master with a blank OwnerName gets an empty line,
                // because Labeled returns null and ?? turns it into "". For a company, Join drops
                // INN, KPP or the registration part when blank.
                c.Item().Text(_org.Name).Bold().FontSize(11);
                // юрлицо — ИНН/КПП/реквизиты регистрации; частный мастер — только ФИО, без ИНН/ОГРНИП
                c.Item().Text(_org.IsPrivate
                    ? Labeled("Мастер", _org.OwnerName) ?? ""
                    : Join("   ",
                        Labeled("ИНН", _org.Inn),
                        Labeled("КПП", _org.Kpp),
                        Registration(_org)));
                if (!string.IsNullOrWhiteSpace(_org.Address)) c.Item().Text(_org.Address);
                // The phone is labelled and the e-mail is not. If both are blank, Join yields ""
                // and an empty text item is still added.
                c.Item().Text(Join("   ",
                        Labeled("Тел.", _org.Phone),
                        _org.Email));
            });
            row.ConstantItem(170).AlignRight().Column(c =>
            {
                c.Item().AlignRight().Text($"Заказ-наряд № {_order.Id}").Bold().FontSize(14);
                c.Item().AlignRight().Text($"от {_order.Date:dd.MM.yyyy}");
                // With no DueDate, an underscore blank is printed to fill in by hand.
                c.Item().AlignRight().Text($"Срок выполнения: {(_order.DueDate is { } due ? due.ToString("dd.MM.yyyy") : "____________")}");
            });
        });
        column.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Darken1);
    });

    private void Content(IContainer container) => container.Column(column =>
    {
        column.Spacing(10);

        column.Item().Row(row =>
        {
            row.RelativeItem().Element(Customer);
            row.ConstantItem(16);
            row.RelativeItem().Element(Vehicle);
        });
        // An empty works or parts list omits its whole table. Totals uses the same Count checks
        // for its rows.
        if (_order.Works.Count > 0) column.Item().Element(Works);
        if (_order.Parts.Count > 0) column.Item().Element(Parts);

        column.Item().Text(t =>
        {
            t.Span("Запчасти и материалы заказчика: ").SemiBold();
            // Only null falls back to the default phrase; an empty string is printed as is.
            t.Span(_order.ClientParts ?? "не предоставлялись.");
        });
        var photosLine = WorkOrderPrintService.PhotosLine(_photos);
        // A null result from PhotosLine means no photo line at all.
        if (photosLine != null) column.Item().Text(photosLine);

        column.Item().Element(Totals);
        // порядок и оплата — внизу, после расчёта
        column.Item().Text(_paymentTerms).FontSize(8);
        if (!string.IsNullOrWhiteSpace(_order.Recommendations))
        {
            column.Item().Column(c =>
            {
                c.Item().Text("Рекомендации").FontSize(10).Bold();
                c.Item().PaddingTop(3).Text(_order.Recommendations.Trim());
            });
        }
        if (!string.IsNullOrWhiteSpace(_terms))
            column.Item().Text(_terms.Trim()).FontSize(8).FontColor(Colors.Grey.Darken2);

        column.Item().PaddingTop(14).Element(Signatures);
        if (_subscribeLink != null)
            column.Item().PaddingTop(10).Element(x => MessengerQr.Block(x, _subscribeLink));
    });

    private void Customer(IContainer container) => container.Column(c =>
    {
        // The null-forgiving operator assumes the order arrives with its Client loaded.
        // Signatures, by contrast, reads Client through ?..
        var client = _order.Client!;
        c.Item().Text("Заказчик").FontSize(10).Bold();
        c.Item().PaddingTop(2).Text(client.Name).SemiBold();
        // Phone2 appears only alongside Phone. When Phone is null, neither number is shown.
        if (client.Phone is not null) c.Item().Text(Join(", ", client.Phone, client.Phone2));
        if (client.Type == ClientType.Company)
            c.Item().Text(Join("   ", Labeled("ИНН", client.Inn), Labeled("КПП", client.Kpp)));
        if (client.Address is not null) c.Item().Text(client.Address);
    });

    private void Vehicle(IContainer container) => container.Column(c =>
    {
        c.Item().Text("Автомобиль").FontSize(10).Bold();
        var car = _order.Car;
        if (car is null) { c.Item().PaddingTop(2).Text("—"); return; }
        // Missing parts are skipped. For example, Make "Lada", Model null and Year 2015 give "Lada
        // 2015".
        c.Item().PaddingTop(2).Text(Join(" ", car.Make, car.Model, car.Year?.ToString())).SemiBold();
        c.Item().Text(Join("   ", Labeled("Госномер", car.PlateNumber),
                                     Labeled("Пробег", _order.Mileage is { } m ? $"{m:N0} км" : null)));
        if (car.Vin is not null) c.Item().Text("VIN " + car.Vin);
        if (car.Engine is not null) c.Item().Text("Двигатель " + car.Engine);
    });

    private void Works(IContainer container) => container.Column(c =>
    {
        // If any work has NormHours above zero, the whole table switches mode. The Н/ч column
        // replaces Цена and the fourth column narrows from 70 to 45. Both modes emit five header
        // cells and five row cells, matching the five column definitions.
        var byHours = _order.Works.Any(w => w.NormHours is > 0);
        c.Item().PaddingBottom(3).Text("Работы").FontSize(10).Bold();
        c.Item().Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(22);
                cols.RelativeColumn();
                cols.ConstantColumn(45);
                cols.ConstantColumn(byHours ? 45 : 70);
                cols.ConstantColumn(75);
            });

            table.Header(h =>
            {
                h.Cell().Element(HeadCell).Text("№");
                h.Cell().Element(HeadCell).Text("Наименование работы");
                if (byHours) h.Cell().Element(HeadCell).AlignRight().Text("Н/ч");
                h.Cell().Element(HeadCell).AlignRight().Text("Кол-во");
                if (!byHours) h.Cell().Element(HeadCell).AlignRight().Text("Цена, ₽");
                h.Cell().Element(HeadCell).AlignRight().Text("Сумма, ₽");
            });

            // Row numbers start at 1 through the pre-increment.
            var i = 0;
            foreach (var w in _order.Works)
            {
                table.Cell().Element(BodyCell).Text((++i).ToString());
                table.Cell().Element(BodyCell).Text(w.Name);
                // In hours mode, a work without NormHours still gets an empty cell, so the row
                // keeps five cells and the table stays aligned.
                if (byHours) table.Cell().Element(BodyCell).AlignRight().Text(w.NormHours is { } h ? NormHours.Format(h) : "");
                table.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(w.Quantity));
                if (!byHours) table.Cell().Element(BodyCell).AlignRight().Text(Money.Format(w.Price));
                // The sum is always quantity times price via Qty.Sum, even when the price column
                // is hidden in hours mode.
                table.Cell().Element(BodyCell).AlignRight().Text(Money.Format(Qty.Sum(w.Quantity, w.Price)));
            }
        });
    });

    private void Parts(IContainer container) => container.Column(c =>
    {
        c.Item().PaddingBottom(3).Text("Запчасти и материалы").FontSize(10).Bold();
        c.Item().Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(22);
                cols.ConstantColumn(80);     // артикул
                cols.ConstantColumn(65);     // бренд
                cols.RelativeColumn();       // наименование
                cols.ConstantColumn(45);     // кол-во
                cols.ConstantColumn(34);     // ед.
                cols.ConstantColumn(65);     // цена
                cols.ConstantColumn(70);     // сумма
            });

            table.Header(h =>
            {
                h.Cell().Element(HeadCell).Text("№");
                h.Cell().Element(HeadCell).Text("Артикул");
                h.Cell().Element(HeadCell).Text("Бренд");
                h.Cell().Element(HeadCell).Text("Наименование");
                h.Cell().Element(HeadCell).AlignRight().Text("Кол-во");
                h.Cell().Element(HeadCell).PaddingLeft(6).Text("Ед.");
                h.Cell().Element(HeadCell).AlignRight().Text("Цена, ₽");
                h.Cell().Element(HeadCell).AlignRight().Text("Сумма, ₽");
            });

            var i = 0;
            foreach (var p in _order.Parts)
            {
                // Assumes every part line has its Product loaded.
                var pr = p.Product!;
                table.Cell().Element(BodyCell).Text((++i).ToString());
                table.Cell().Element(BodyCell).Text(pr.Article);
                table.Cell().Element(BodyCell).Text(pr.Brand ?? "");
                table.Cell().Element(BodyCell).Text(pr.Name);
                table.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(p.Quantity));
                table.Cell().Element(BodyCell).PaddingLeft(6).Text(pr.Unit?.Name ?? "");
                // A part with no price shows a dash in both the price and the sum cells, instead
                // of a zero.
                table.Cell().Element(BodyCell).AlignRight().Text(p.Price is { } price ? Money.Format(price) : "—");
                table.Cell().Element(BodyCell).AlignRight().Text(p.Price is { } sumPrice ? Money.Format(Qty.Sum(p.Quantity, sumPrice)) : "—");
            }
        });
    });

    /// <summary>
    /// The block is right-aligned and 260 points wide. The local Row helper gives the caption the
    /// remaining width and the value a fixed 100 points.
    /// </summary>
    private void Totals(IContainer container) => container.AlignRight().Width(260).Column(c =>
    {
        static void Row(ColumnDescriptor c, string caption, string value, bool bold = false) =>
            c.Item().Row(row =>
            {
                var t1 = row.RelativeItem().Text(caption);
                var t2 = row.ConstantItem(100).AlignRight().Text(value);
                if (bold) { t1.Bold(); t2.Bold(); }
            });

        if (_order.Works.Count > 0) Row(c, "Работы", Money.FormatRub(_order.WorksTotal));
        if (_order.Parts.Count > 0) Row(c, "Запчасти и материалы", Money.FormatRub(_order.PartsTotal));
        // The discount row appears only for a positive total. Its value carries a minus sign and
        // its caption carries the per-side breakdown from DiscountNote.
        if (_order.DiscountTotal > 0)
            Row(c, "Скидка" + DiscountNote(), "−" + Money.FormatRub(_order.DiscountTotal));

        c.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(GridColor);
        Row(c, "Итого", Money.FormatRub(_order.Total), bold: true);
        if (_order.PaidTotal > 0) Row(c, "Оплачено", Money.FormatRub(_order.PaidTotal));
        // The balance is Total minus PaidTotal. With Total 5000 and Paid 2000, a bold "Осталось
        // оплатить" row shows 3000; with Paid 0 it reads "К оплате" 5000. Paid 5000 or more gives
        // "Оплачено полностью". Total 0 adds nothing after Итого.
        if (_order.Total - _order.PaidTotal > 0)
            Row(c, _order.PaidTotal > 0 ? "Осталось оплатить" : "К оплате",
                Money.FormatRub(_order.Total - _order.PaidTotal), true);
        else if (_order.Total > 0)
            Row(c, "Оплачено полностью", "");
    });

    /// <summary>
    /// Builds the caption suffix for the discount row. Each side is added only when
    /// WorkOrderMath.DiscountText returns text, giving " (на работы X, на запчасти Y)", one of the
    /// two, or "" when neither applies.
    /// </summary>
    private string DiscountNote()
    {
        var parts = new List<string>();
        if (WorkOrderMath.DiscountText(_order.WorksDiscountPercent, _order.WorksDiscountAmount) is { } w)
            parts.Add("на работы " + w);
        if (WorkOrderMath.DiscountText(_order.PartsDiscountPercent, _order.PartsDiscountAmount) is { } p)
            parts.Add("на запчасти " + p);
        return parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "";
    }

    private void Signatures(IContainer container) => container.Row(row =>
    {
        row.RelativeItem().Column(c =>
        {
            c.Item().Text("Заказ принял");
            c.Item().PaddingTop(18).LineHorizontal(0.5f).LineColor(Colors.Black);
            // Position and full name are joined, so a missing master or position leaves a shorter
            // line or an empty one under the signature rule.
            c.Item().Text(Join(", ", _order.Master?.Position?.Name, _order.Master?.FullName)).FontSize(8);
        });
        row.ConstantItem(40);
        row.RelativeItem().Column(c =>
        {
            c.Item().Text("Заказчик");
            c.Item().PaddingTop(18).LineHorizontal(0.5f).LineColor(Colors.Black);
            c.Item().Text(_order.Client?.Name ?? "").FontSize(8);
        });
    });

    /// <summary>
    /// Header cells get a thicker, darker bottom border and semibold text. Body cells use the
    /// thinner GridColor border.
    /// </summary>
    private static IContainer HeadCell(IContainer cell) => cell
        .BorderBottom(1).BorderColor(Colors.Grey.Darken1)
        .PaddingVertical(3).PaddingHorizontal(2)
        .DefaultTextStyle(t => t.SemiBold());

    private static IContainer BodyCell(IContainer cell) => cell
        .BorderBottom(0.5f).BorderColor(GridColor)
        .PaddingVertical(3).PaddingHorizontal(2);

    /// <summary>Реквизиты регистрации для шапки юрлица: ОГРНИП (ИНН 12 знаков) или ОГРН (ИНН 10 знаков).</summary>
    internal static string? Registration(Organization organization)
    {
        // For a private organization, the owner's name is returned in place of any registration
        // data.
        if (organization.IsPrivate) return organization.OwnerName;
        if (string.IsNullOrWhiteSpace(organization.Ogrn)) return null;
        // A 12-character INN selects the ОГРНИП label; any other length, including 10, selects
        // ОГРН.
        var kind = organization.Inn.Length == 12 ? "ОГРНИП " : "ОГРН ";
        // The registration date is appended only when OgrnDate has a value, for example " от
        // 15.03.2012".
        var date = organization.OgrnDate is { } d ? $" от {d:dd.MM.yyyy}" : "";
        return kind + organization.Ogrn + date;
    }

    /// <summary>«{label} {value}», либо null, если значения нет.</summary>
    internal static string? Labeled(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : label + " " + value;

    /// <summary>Склеивает непустые части через разделитель.</summary>
    internal static string Join(string separator, params string?[] values) =>
        string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v)));
}
