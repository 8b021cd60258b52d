/*
 * Builds an A4 PDF for a work order's vehicle intake and handover act through QuestPDF's IDocument
 * contract. The constructor captures the order, organization, print time and photo count,
 * GetMetadata titles the PDF, and Compose lays everything out as one column. Header rows go
 * through Line, and free-text condition fields go through Field, which falls back to ruled blanks
 * for handwriting. Shared formatting comes from WorkOrderDocument, FormKit, PdfSetup and RuDates.
 * Section 1 is filled from intake data, while section 2 stays blank for handover except the
 * closing date when it is known.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Unit = QuestPDF.Infrastructure.Unit;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Приёмо-сдаточный акт к заказ-наряду: сведения об исполнителе, заказчике и автомобиле, его состояние при приёме
/// в ремонт и при выдаче, с графами подписей исполнителя и заказчика.
/// </summary>
internal sealed class IntakeActDocument : IDocument
{
    private readonly WorkOrder _order;
    private readonly Organization _organization;
    private readonly DateTime _printedAt;
    /// <summary>
    /// Photo count handed only to WorkOrderPrintService.PhotosLine; when that returns null no photo
    /// line is printed, and the constructor defaults it to 0.
    /// </summary>
    private readonly int _photos;

    public IntakeActDocument(WorkOrder order, Organization organization, DateTime printedAt, int photos = 0)
    {
        _order = order;
        _organization = organization;
        _printedAt = printedAt;
        _photos = photos;
    }

    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"Приёмо-сдаточный акт к заказ-наряду № {_order.Id}",
        Author = _organization.Name,
        Creator = "АвтоПост",
    };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(12, Unit.Millimetre);
            // Base size 9 applies to all text unless a call overrides it, as the 13-point title,
            // 11-point section headings and 8-point stamp notes do.
            page.DefaultTextStyle(t => PdfSetup.Base(t, 9));

            page.Content().Column(c =>
            {
                c.Spacing(5);

                c.Item().AlignCenter().Text("ПРИЁМО-СДАТОЧНЫЙ АКТ").Bold().FontSize(13);
                c.Item().AlignCenter().Text($"к заказ-наряду № {_order.Id} от {RuDates.Long(_order.Date)}");

                c.Item().PaddingTop(4).Element(x => Line(x, "Исполнитель",
                    WorkOrderDocument.Join(", ", _organization.Name, WorkOrderDocument.Registration(_organization), _organization.Address,
                        WorkOrderDocument.Labeled("тел.", _organization.Phone))));
                // Client is captured here because the signature blocks in both sections also print
                // client.Name.
                var client = _order.Client;
                c.Item().Element(x => Line(x, "Заказчик",
                    WorkOrderDocument.Join(", ", client.Name, client.Phone, client.Address)));
                var car = _order.Car;
                // The inner Join makes make, model and year one space-separated part of the comma
                // list, and year is converted to a string only when present.
                c.Item().Element(x => Line(x, "Автомобиль", WorkOrderDocument.Join(", ",
                    WorkOrderDocument.Join(" ", car.Make, car.Model, car.Year?.ToString()),
                    WorkOrderDocument.Labeled("г/н", car.PlateNumber), WorkOrderDocument.Labeled("VIN", car.Vin),
                    WorkOrderDocument.Labeled("двигатель", car.Engine), car.Color,
                    _order.Mileage is { } km ? $"пробег {km:N0} км" : null)));

                c.Item().PaddingTop(8).Text("1. Приём автомобиля в ремонт").Bold().FontSize(11);
                // The due-date suffix is added only when DueDate is set, e.g. "Дата приёма:
                // 01.03.2024.   Срок выполнения: 05.03.2024"; otherwise the line ends after the
                // intake date.
                c.Item().Text($"Дата приёма: {_order.Date:dd.MM.yyyy}" +
                              $"{(_order.DueDate is { } due ? $".   Срок выполнения: {due:dd.MM.yyyy}" : "")}");
                c.Item().Element(x => Field(x, "Комплектность", _order.Completeness));
                c.Item().Element(x => Field(x, "Видимые наружные повреждения и дефекты", _order.Damages));
                if (WorkOrderPrintService.PhotosLine(_photos) is { } photos)
                    c.Item().Text(photos);
                // Only null is replaced by the default text; an empty or whitespace string reaches
                // Field and prints blank lines instead.
                c.Item().Element(x => Field(x, "Запчасти и материалы заказчика (наименование, описание, цена)",
                    _order.ClientParts ?? "не предоставлялись"));

                c.Item().PaddingTop(6).Row(row =>
                {
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Автомобиль принял (исполнитель)").SemiBold();
                        // A missing master or position passes nulls, leaving the signature block
                        // without a pre-printed name.
                        s.Item().PaddingTop(8).Element(x => FormKit.Signature(x, _order.Master?.Position?.Name, _order.Master?.FullName));
                    });
                    row.ConstantItem(24);
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Автомобиль сдал (заказчик)").SemiBold();
                        s.Item().PaddingTop(8).Row(r =>
                        {
                            r.RelativeItem().Element(x => FormKit.Blank(x, null, "(подпись)"));
                            r.ConstantItem(6);
                            // The name column is 1.6 times wider than the signature column, with a
                            // 6-point gap between them, and it is pre-filled with the client's
                            // name.
                            r.RelativeItem(1.6f).Element(x => FormKit.Blank(x, client.Name, "(ф.и.о.)"));
                        });
                    });
                });
                c.Item().Text("М.П. (при наличии)").FontSize(8);

                c.Item().PaddingTop(10).Text("2. Выдача автомобиля").Bold().FontSize(11);
                // Without ClosedAt a fill-in date template is printed, so the act can be issued
                // before the order is closed.
                c.Item().Text($"Дата выдачи: {(_order.ClosedAt is { } closed ? $"{closed:dd.MM.yyyy}" : "«____» ______________ 20___ г.")}");
                c.Item().Text("Комплектность и техническое состояние автомобиля, объём и качество оказанных услуг, " +
                              "исправность узлов и агрегатов, подвергшихся ремонту, проверены заказчиком с участием " +
                              "исполнителя (п. 25 Правил).");
                // Value is null here, so Field always draws ruled lines: three for remarks and two
                // for the safety faults below.
                c.Item().Element(x => Field(x, "Замечания заказчика (отступления от договора, недостатки, некомплектность, подмена составных частей)",
                    null, lines: 3));
                c.Item().Element(x => Field(x, "Неисправности, угрожающие безопасности движения, не устранённые по решению заказчика или которые невозможно было устранить (п. 21 Правил)",
                    null, lines: 2));
                c.Item().PaddingTop(6).Row(row =>
                {
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Автомобиль выдал (исполнитель)").SemiBold();
                        // Unlike the intake block, no name or position is passed, so the
                        // handing-over employee signs by hand.
                        s.Item().PaddingTop(8).Element(x => FormKit.Signature(x, null, null));
                    });
                    row.ConstantItem(24);
                    row.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Автомобиль получил (заказчик)").SemiBold();
                        s.Item().PaddingTop(8).Row(r =>
                        {
                            r.RelativeItem().Element(x => FormKit.Blank(x, null, "(подпись)"));
                            r.ConstantItem(6);
                            r.RelativeItem(1.6f).Element(x => FormKit.Blank(x, client.Name, "(ф.и.о.)"));
                        });
                    });
                });
                c.Item().Text("М.П. (при наличии)").FontSize(8);
                c.Item().PaddingTop(8).Text("Акт составлен в двух экземплярах: по одному для исполнителя и заказчика.")
                    .FontSize(8).FontColor(Colors.Grey.Darken2);
            });

            // The footer repeats on every page and uses the time given to the constructor, not the
            // current clock.
            page.Footer().Text($"Напечатано {_printedAt:dd.MM.yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Darken1);
        });
    }

    private static void Line(IContainer container, string label, string value)
    {
        container.Row(row =>
        {
            // Labels get a fixed 80-point column, so long captions wrap rather than push the value
            // aside.
            row.ConstantItem(80).Text(label + ":");
            row.RelativeItem().Text(value).SemiBold();
        });
    }

    /// <summary>Подпись поля и его значение; без значения — пустые линии для записи от руки.</summary>
    private static void Field(IContainer container, string caption, string? value, int lines = 2)
    {
        container.Column(c =>
        {
            c.Item().Text(caption + ":");
            // Whitespace-only values count as absent, and present values are trimmed; each blank
            // line is a 14-point-high cell with a thin bottom border.
            if (!string.IsNullOrWhiteSpace(value))
                c.Item().PaddingLeft(8).Text(value.Trim()).SemiBold();
            else
                for (var i = 0; i < lines; i++)
                    c.Item().Height(14).BorderBottom(0.5f).BorderColor(Colors.Black);
        });
    }
}
