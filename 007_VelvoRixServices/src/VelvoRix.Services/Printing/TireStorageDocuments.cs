/*
 * Lays out a tire-storage PDF with QuestPDF: an acceptance act, an issue act, and optional tag
 * sheets for the wheel bags, all filled from a single TireStorage record. Compose decides which
 * pages exist and in what order: the act pages come first, then the tag sheets. Act renders either
 * variant of the act, switching headings, dates, the storage wording and the signature blocks on
 * its issue flag. The tag labels are built by Tags, cut into groups of four, and each group is
 * laid out by TagSheet and Tag. SubscribeLink is read only while the acceptance act is composed,
 * so it must be set before the document is generated.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Tires;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Unit = QuestPDF.Infrastructure.Unit;

namespace VelvoRix.Services.Printing;

/// <summary>Акт приёма или выдачи шин с хранения и этикетки для пакетов с шинами.</summary>
internal sealed class TireStorageDocument : IDocument
{
    readonly TireStorage storage;
    readonly Organization organization;
    /// <summary>
    /// Only the acceptance act uses this, to pre-print the master's position and name. A null
    /// master leaves both blank.
    /// </summary>
    readonly Employee? master;
    /// <summary>
    /// Tariff step for overdue storage. It only changes the word for the billing unit in the
    /// acceptance act's terms.
    /// </summary>
    readonly TireOverdueStep step;
    readonly DateTime printedAt;
    /// <summary>
    /// Chooses the act pages: Act gives two acceptance copies, Issue gives one issue act, and any
    /// other value gives no act pages.
    /// </summary>
    readonly TireSheets sheets;
    readonly bool withTags;

    public TireStorageDocument(TireStorage storage, Organization organization, Employee? master, TireOverdueStep step,
        DateTime printedAt, TireSheets sheets, bool withTags)
    {
        this.storage = storage;
        this.organization = organization;
        this.master = master;
        this.step = step;
        this.printedAt = printedAt;
        this.sheets = sheets;
        this.withTags = withTags;
    }

    /// <summary>Ссылка подписки на уведомления в мессенджере, печатается QR-кодом в акте приёма.</summary>
    public string? SubscribeLink { get; set; }

    /// <summary>
    /// The title distinguishes only Issue; every other sheets value gets the storage title.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = sheets == TireSheets.Issue ? $"Акт выдачи шин № {storage.Id}" : $"Хранение шин № {storage.Id}",
        Author = organization.Name,
        Creator = "АвтоПост"
    };

    public void Compose(IDocumentContainer container)
    {
        // Акт приёма печатается в двух экземплярах: заказчику и исполнителю.
        if (sheets == TireSheets.Act)
            for (int d = 0; d < 2; d++) container.Page(page => Act(page, issue: false));

        // Обратный акт — после того как клиент забрал шины и подписал получение.
        if (sheets == TireSheets.Issue) container.Page(page => Act(page, issue: true));

        // Tags are split into groups of four, one A4 page per group. Six wheels give the labels "1
        // из 6" to "6 из 6" on two pages holding four and two tags.
        if (withTags)
            foreach (string[] sheet in Tags().Chunk(4))
                container.Page(page => TagSheet(page, sheet));
    }

    /// <summary>
    /// Shared body of both acts. With issue true it needs storage.IssuedAt to be set, because
    /// .Value on a null Nullable throws InvalidOperationException.
    /// </summary>
    void Act(PageDescriptor page, bool issue)
    {
        page.Size(PageSizes.A4);
        page.Margin(14, Unit.Millimetre);
        page.DefaultTextStyle(t => PdfSetup.Base(t, 10f));

        page.Content().Column(c =>
        {
            c.Spacing(5);
            c.Item().AlignCenter()
                .Text(issue ? $"АКТ ВЫДАЧИ ШИН С ХРАНЕНИЯ № {storage.Id}" : $"АКТ ПРИЁМА ШИН НА ХРАНЕНИЕ № {storage.Id}")
                .Bold().FontSize(13);
            c.Item().AlignCenter().Text($"от {RuDates.Long(issue ? storage.IssuedAt!.Value : storage.AcceptedAt)}");

            // Every part of the contractor line passes through WorkOrderDocument.Join, and the
            // phone is labelled "тел.".
            c.Item().PaddingTop(6).Element(x => Line(x, "Исполнитель",
                WorkOrderDocument.Join(", ", organization.Name, WorkOrderDocument.Registration(organization),
                    organization.Address, WorkOrderDocument.Labeled("тел.", organization.Phone))));
            c.Item().Element(x => Line(x, "Заказчик", WorkOrderDocument.Join(", ", storage.Client.Name, storage.Client.Phone)));
            // The car row is omitted entirely when the storage has no car.
            if (storage.Car is not null)
                c.Item().Element(x => Line(x, "Автомобиль", WorkOrderDocument.Join(", ",
                    WorkOrderDocument.Join(" ", storage.Car.Make, storage.Car.Model),
                    WorkOrderDocument.Labeled("г/н", storage.Car.PlateNumber))));

            c.Item().PaddingTop(8).Text("Комплект").Bold().FontSize(11);
            c.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // A fixed 150-point label column leaves the rest of the width to the values.
                    columns.ConstantColumn(150);
                    columns.RelativeColumn();
                });

                // Строка описи: подпись слева, значение справа, под ними тонкая линия.
                void Row(string label, string? value)
                {
                    // Each call adds two cells, so the two-column table fills row by row in call
                    // order.
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingVertical(3)
                        .Text(label);
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingVertical(3)
                        .Text(value ?? "—").SemiBold();
                }

                Row("Колёс", storage.WheelCount.ToString());
                Row("Шины", storage.Tires);
                Row("Размер", storage.Size);
                Row("Сезон", CaptionOf(storage.Season));
                Row("Диски", storage.OnRims ? "на дисках" : "без дисков");
                // У комплекта из четырёх колёс остаток протектора указывается по позициям ПЛ · ПП · ЗЛ · ЗП.
                Row("Остаток протектора, мм",
                    storage.Tread is { } tread && storage.WheelCount == 4 ? $"{tread}  (ПЛ · ПП · ЗЛ · ЗП)" : storage.Tread);
                Row("Дефекты", storage.Defects ?? "не отмечены");
                // Each accessory contributes a phrase only when its flag is set. If Join yields
                // null or an empty string, "ничего" is printed instead.
                Row("Вместе с колёсами", WorkOrderDocument.Join(", ",
                    storage.WithBolts ? "болты / гайки" : null,
                    storage.WithCaps ? "колпаки" : null,
                    storage.WithLocks ? "секретки" : null) is { Length: > 0 } extras ? extras : "ничего");
                Row("Место хранения", storage.Place);
            });

            // Срок и стоимость хранения фиксируются в акте.
            c.Item().PaddingTop(8).Text("Хранение").Bold().FontSize(11);
            // With no Months value the parenthesised month count is left out, and the sentence
            // ends right after the date.
            string months = storage.Months is { } m ? $" ({m} мес.)" : "";
            c.Item().Text($"Принято на хранение {storage.AcceptedAt:dd.MM.yyyy}, срок хранения — до {storage.Until:dd.MM.yyyy} включительно{months}.");
            // A zero or negative price suppresses the price line. The order number is appended
            // only when WorkOrderId is present.
            if (storage.Price > 0)
                c.Item().Text($"Стоимость хранения — {Money.FormatRub(storage.Price)}" +
                    $"{(storage.WorkOrderId is { } orderId ? $" (заказ-наряд № {orderId})." : ".")}");
            if (issue)
            {
                // Any non-null OverdueFee, zero included, prints the surcharge sentence. Only a
                // null fee prints the on-time wording.
                c.Item().Text($"Выдано {storage.IssuedAt:dd.MM.yyyy}." +
                    (storage.OverdueFee is { } fee
                        ? $" Хранение сверх срока — доплата {Money.FormatRub(fee)}" +
                          $"{(storage.IssueOrderId is { } issueId ? $" (заказ-наряд № {issueId})." : ".")}"
                        : " В срок, доплаты нет."));
                c.Item().PaddingTop(4).Text("Шины получены. Комплектность и состояние проверены заказчиком " +
                    "при выдаче, претензий нет.");
            }
            else
            {
                // Хранение сверх срока оплачивается за каждый начатый шаг тарифа.
                string unit = step switch
                {
                    TireOverdueStep.Week => "неделю",
                    TireOverdueStep.Day => "день",
                    _ => "месяц"
                };
                c.Item().PaddingTop(4).Text($"Шины выдаются заказчику по этому акту. Если шины не забраны в срок, " +
                    $"хранение сверх срока оплачивается за каждый начатый {unit} по ценам исполнителя на день выдачи.")
                    .FontSize(9);
            }

            c.Item().PaddingTop(10).Row(row =>
            {
                row.RelativeItem().Column(s =>
                {
                    s.Item().Text(issue ? "Шины выдал (исполнитель)" : "Шины принял (исполнитель)").SemiBold();
                    // В акте приёма должность и имя мастера печатаются заранее, в акте выдачи поле пустое.
                    FormKit.Signature(s.Item().PaddingTop(8),
                        issue ? null : master?.Position?.Name, issue ? null : master?.FullName);
                });
                // A fixed 24-point gap separates the contractor's signature column from the
                // customer's.
                row.ConstantItem(24);
                row.RelativeItem().Column(s =>
                {
                    s.Item().Text(issue ? "Шины получил (заказчик)" : "Шины сдал (заказчик)").SemiBold();
                    s.Item().PaddingTop(8).Row(r =>
                    {
                        FormKit.Blank(r.RelativeItem(), null, "(подпись)", 10f);
                        r.ConstantItem(6);
                        // The customer's name is pre-filled in both act variants, in a blank 1.6
                        // times wider than the signature blank.
                        FormKit.Blank(r.RelativeItem(1.6f), storage.Client.Name, "(ф.и.о.)", 10f);
                    });
                });
            });

            if (!issue)
                c.Item().PaddingTop(8).Text("Акт составлен в двух экземплярах: по одному для исполнителя и заказчика.")
                    .FontSize(8).FontColor(Colors.Grey.Darken2);

            // QR-код подписки печатается только в акте приёма и только при наличии ссылки.
            if (!issue && SubscribeLink is { } link)
                c.Item().PaddingTop(10).Element(x => MessengerQr.Block(x, link));
        });

        // The footer shows when the document was printed, which may differ from the acceptance or
        // issue date in the body.
        page.Footer().Text($"Напечатано {printedAt:dd.MM.yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Darken1);
    }

    /// <summary>
    /// Prints a label with a colon in an 80-point column, followed by the value in semibold.
    /// </summary>
    static void Line(IContainer container, string label, string value) =>
        container.Row(row =>
        {
            row.ConstantItem(80).Text(label + ":");
            row.RelativeItem().Text(value).SemiBold();
        });

    /// <summary>
    /// Season captions come from TireStorageService.SeasonText, so acts and tags print the same
    /// text.
    /// </summary>
    static string CaptionOf(TireSeason season) => TireStorageService.SeasonText(season);

    /// <summary>
    /// Yields one label per tag. A WheelCount of zero yields none and so adds no tag pages; a
    /// negative count makes Enumerable.Range throw ArgumentOutOfRangeException.
    /// </summary>
    IEnumerable<string> Tags()
    {
        // Комплект из четырёх колёс подписывается позициями, остальные — порядковыми номерами.
        if (storage.WheelCount != 4)
            return Enumerable.Range(1, storage.WheelCount).Select(i => $"{i} из {storage.WheelCount}");

        // Four wheels get the four position codes, one per wheel, which also keeps a single tag
        // page.
        string[] positions = ["ПЛ", "ПП", "ЗЛ", "ЗП"];
        return positions;
    }

    /// <summary>
    /// Receives at most four tags from Compose and lays them out two per row.
    /// </summary>
    void TagSheet(PageDescriptor page, string[] tags)
    {
        page.Size(PageSizes.A4);
        page.Margin(8, Unit.Millimetre);
        page.DefaultTextStyle(t => PdfSetup.Base(t, 11f));

        // Таблица, не Grid: Grid без явной высоты строки растягивает ячейки на всю страницу.
        page.Content().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn();
                columns.RelativeColumn();
            });

            foreach (string tag in tags)
                table.Cell().Height(138, Unit.Millimetre).Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(8, Unit.Millimetre)
                    .Element(x => Tag(x, tag));
        });
    }

    /// <summary>
    /// The position argument is either a wheel position code or an "i из N" label from Tags.
    /// </summary>
    void Tag(IContainer container, string position)
    {
        container.Column(c =>
        {
            c.Spacing(4);
            c.Item().Row(row =>
            {
                row.RelativeItem().Text($"№ {storage.Id}").Bold().FontSize(34);
                row.AutoItem().AlignBottom().Text(position).Bold().FontSize(24);
            });
            c.Item().Text("Место " + storage.Place).Bold().FontSize(18);
            c.Item().PaddingTop(6).Text(PersonNames.Short(storage.Client.Name)).FontSize(14);
            // The plate line appears only when there is a car and its plate number is not null.
            if (storage.Car?.PlateNumber is { } plate)
                c.Item().Text(plate).Bold().FontSize(16);
            c.Item().PaddingTop(6).Text(WorkOrderDocument.Join(" · ", storage.Size, storage.OnRims ? "на дисках" : "без дисков", CaptionOf(storage.Season)));
            // A null, empty or whitespace-only Tires value leaves the tire line out.
            if (!string.IsNullOrWhiteSpace(storage.Tires))
                c.Item().Text(storage.Tires!);
            c.Item().PaddingTop(6).Text($"Хранение до {storage.Until:dd.MM.yyyy}").SemiBold();
            c.Item().PaddingTop(10).Text(organization.Name).FontSize(9).FontColor(Colors.Grey.Darken2);
        });
    }
}
