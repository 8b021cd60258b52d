/*
 * Builds a printable monthly shift chart as a landscape A4 PDF. CreateAsync loads the month's
 * shifts, the service's working hours and the first organization's name, formats a localized title
 * and hands all of it to the nested ScheduleDocument. QuestPDF then calls that document to lay out
 * one table: a name column, one column per calendar day and a totals column. A day column is
 * greyed when the working hours mark that date as non-working, and a cell gets "Р" when the shift
 * set holds that employee and date.
 */
using System.Globalization;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Unit = QuestPDF.Infrastructure.Unit;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Печатный график смен: сотрудники — строки, дни месяца — колонки, в ячейке
/// дня — «Р», когда сотрудник работает. Выходные дни сервиса подсвечены;
/// у каждого сотрудника — счётчик рабочих дней за месяц.
/// </summary>
public sealed class ShiftSchedulePrintService
{
    private readonly IDbContextFactory<VelvoRix.Data.AppDbContext> _dbFactory;
    private readonly ShiftService _shifts;
    private readonly VelvoRix.Services.Orders.WorkingHoursService _workingHours;
    private readonly IClock _clock;

    /// <summary>
    /// Supplies the month names in the title and the abbreviated weekday names in the header,
    /// whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public ShiftSchedulePrintService(
        IDbContextFactory<VelvoRix.Data.AppDbContext> dbFactory,
        ShiftService shifts,
        VelvoRix.Services.Orders.WorkingHoursService workingHours,
        IClock clock)
    {
        _dbFactory = dbFactory;
        _shifts = shifts;
        _workingHours = workingHours;
        _clock = clock;
    }

    /// <summary>
    /// Runs PdfSetup.Ensure once, before the first instance is created, so its setup is in place
    /// before any document is composed.
    /// </summary>
    static ShiftSchedulePrintService() => PdfSetup.Ensure();

    public async Task<PrintedDocument> CreateAsync(DateTime month)
    {
        // The title and the day columns use data.Month, the value the shift service returns,
        // rather than the month argument.
        var data = await _shifts.MonthAsync(month);
        var hours = await _workingHours.GetAsync();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only the first organization row is read. With no rows the name is null, so the header
        // shows only the title and the PDF author is empty.
        var organization = (await db.Organizations.AsNoTracking().FirstOrDefaultAsync())?.Name;

        // MonthNames is zero-based, so month 3 reads index 2. ToTitleCase capitalizes the name,
        // which is then followed by the year.
        var title = $"График смен — {Russian.TextInfo.ToTitleCase(Russian.DateTimeFormat.MonthNames[data.Month.Month - 1])} {data.Month.Year}";

        // Always one copy, flagged as a form.
        return new PrintedDocument(
            new ScheduleDocument(data, hours, organization, title, _clock.Now),
            title,
            Copies: 1,
            IsForm: true);
    }

    private sealed class ScheduleDocument : IDocument
    {
        private readonly ShiftMonth _data;
        private readonly WorkingHours _hours;
        private readonly string? _organization;
        private readonly string _title;
        /// <summary>
        /// Taken from the clock when CreateAsync runs, so the footer shows when the document was
        /// built, not when it was rendered.
        /// </summary>
        private readonly DateTime _printedAt;

        public ScheduleDocument(ShiftMonth data, WorkingHours hours, string? organization, string title, DateTime printedAt)
        {
            _data = data;
            _hours = hours;
            _organization = organization;
            _title = title;
            _printedAt = printedAt;
        }

        public DocumentMetadata GetMetadata() => new()
        {
            Title = _title,
            Author = _organization ?? "",
            Creator = "АвтоПост",
        };

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(10, Unit.Millimetre);
                page.DefaultTextStyle(t => PdfSetup.Base(t, 8));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Text(_title).Bold().FontSize(13);
                    if (_organization is not null)
                        row.RelativeItem().AlignRight().AlignBottom().Text(_organization);
                });

                page.Content().PaddingTop(8).Element(Table);

                page.Footer().Row(row =>
                {
                    row.RelativeItem()
                        .Text("Р — рабочий день; серым — выходные сервиса.")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);
                    row.RelativeItem().AlignRight()
                        .Text($"Напечатано {_printedAt:dd.MM.yyyy HH:mm}")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);
                });
            });
        }

        private void Table(IContainer container)
        {
            // One date per day, starting at data.Month: February of a leap year gives 29 entries.
            // The shift lookup matches these exact DateTime values, so shift dates need the same
            // time of day as data.Month.
            var days = Enumerable.Range(0, DateTime.DaysInMonth(_data.Month.Year, _data.Month.Month))
                .Select(d => _data.Month.AddDays(d))
                .ToList();

            container.Table(table =>
            {
                // QuestPDF fills cells left to right, row after row. The header and every employee
                // row must therefore emit exactly 1 + days + 1 cells in this order; a 31-day month
                // gives 33 columns.
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(130); // ФИО
                    foreach (var _ in days)
                        cols.RelativeColumn();
                    cols.ConstantColumn(34); // итого дней
                });

                table.Header(h =>
                {
                    Cell(h.Cell(), false).AlignBottom().Text("Сотрудник").SemiBold();

                    foreach (var day in days)
                    {
                        // This uses the same test as the body cells, so the whole day column is
                        // shaded alike.
                        var dayOff = !_hours.For(day).IsWorking;
                        Cell(h.Cell(), dayOff).AlignCenter().Column(c =>
                        {
                            c.Item().AlignCenter().Text(day.Day.ToString()).SemiBold();
                            c.Item().AlignCenter().Text(Russian.DateTimeFormat.GetAbbreviatedDayName(day.DayOfWeek))
                                .FontSize(6);
                        });
                    }

                    Cell(h.Cell(), false).AlignCenter().AlignBottom().Text("Дней").SemiBold();
                });

                foreach (var employee in _data.Employees)
                {
                    Cell(table.Cell(), false).Column(c =>
                    {
                        c.Item().Text(employee.FullName).SemiBold();
                        if (employee.Position?.Name is { } position)
                            c.Item().Text(position).FontSize(6).FontColor(Colors.Grey.Darken2);
                    });

                    foreach (var day in days)
                    {
                        var working = _data.Shifts.Contains((employee.Id, day));
                        var dayOff = !_hours.For(day).IsWorking;

                        var cell = Cell(table.Cell(), dayOff);
                        // The green background is applied inside the helper's padding. A working
                        // day that falls on a service day off therefore keeps a thin grey rim.
                        if (working)
                            cell.Background(Colors.Green.Lighten4)
                                .AlignCenter().AlignMiddle()
                                .Text("Р")
                                .Bold();
                    }

                    // This counts every Shifts entry for the employee, not the drawn "Р" cells. It
                    // matches the row only when Shifts holds dates of this month alone.
                    var count = _data.Shifts.Count(s => s.EmployeeId == employee.Id);
                    Cell(table.Cell(), false).AlignCenter().AlignMiddle()
                        .Text(count.ToString()).SemiBold();
                }
            });
        }

        /// <summary>
        /// Shared cell style: dayOff switches the background from white to light grey, and
        /// MinHeight keeps even empty rows at least 20 points tall.
        /// </summary>
        private static IContainer Cell(IContainer cell, bool dayOff) => cell
            .Border(0.5f).BorderColor(Colors.Grey.Lighten1)
            .Background(dayOff ? Colors.Grey.Lighten3 : Colors.White)
            .MinHeight(20)
            .Padding(2);
    }
}
