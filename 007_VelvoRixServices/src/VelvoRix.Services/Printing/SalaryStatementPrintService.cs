/*
 * Builds a printable A4 PDF salary statement for a date range using QuestPDF. CreateAsync first
 * gets the period figures from SalaryService, then opens a short-lived database context only to
 * read an organization name. It passes the figures, the name, the title and the clock's current
 * time to the nested document class. That class fills one page template: a header with the title
 * and organization, then a summary table of every employee row with a totals line. Below come a
 * grey note with works revenue and parts income, then a breakdown table for each employee that has
 * accrual lines, and a footer with page numbers and print time.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Unit = QuestPDF.Infrastructure.Unit;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Зарплатная ведомость за период: по сотруднику — начислено в периоде (ниже —
/// разбивка по видам), выплачено где бы то ни было, долг на конец периода; внизу — выручка сервиса
/// по работам и доход с запчастей. Особая оплата выделена отдельной строкой с основанием и суммой.
/// </summary>
public sealed class SalaryStatementPrintService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SalaryService _salary;
    private readonly IClock _clock;
    public SalaryStatementPrintService(IDbContextFactory<AppDbContext> dbFactory, SalaryService salary, IClock clock)
    {
        _dbFactory = dbFactory;
        _salary = salary;
        _clock = clock;
    }

    /// <summary>
    /// The static constructor runs PdfSetup.Ensure before the type is first used, so that setup is
    /// done before any document is composed.
    /// </summary>
    static SalaryStatementPrintService() => PdfSetup.Ensure();

    /// <summary>Построить документ ведомости за период (по датам).</summary>
    public async Task<PrintedDocument> CreateAsync(DateTime from, DateTime to)
    {
        // The salary figures are computed before the context is opened. The context below serves
        // only the organization lookup.
        var view = await _salary.PeriodAsync(from, to);
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // With no ordering, FirstOrDefaultAsync takes whichever organization row the database
            // returns first. With no rows, org is null: the header then shows no organization and
            // the metadata author is empty.
            var org = (await db.Organizations.AsNoTracking().FirstOrDefaultAsync())?.Name;
            var title = "Зарплатная ведомость за " + view.Caption;
            return new PrintedDocument(new StatementDocument(view, org, title, _clock.Now), title, 1);
        }
        finally
        {
            // Disposing in finally releases the context even if the query throws. The returned
            // document holds only plain values, not the context.
            await db.DisposeAsync();
        }
    }

    private sealed class StatementDocument(SalaryPeriodView view, string? organization, string title, DateTime printedAt) : IDocument
    {
        public DocumentMetadata GetMetadata() => new() { Title = title, Author = organization ?? "", Creator = "АвтоПост" };

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(12, Unit.Millimetre);
                page.DefaultTextStyle(t => PdfSetup.Base(t, 9));

                // When the organization is present, the two relative items split the width
                // equally. Otherwise the title has the row to itself.
                page.Header().Row(row =>
                {
                    row.RelativeItem().Text(title).FontSize(13).Bold();
                    if (organization != null)
                        row.RelativeItem().AlignRight().AlignBottom().Text(organization);
                });

                page.Content().PaddingTop(8).Column(c =>
                {
                    c.Item().Element(Summary);
                    c.Item().PaddingTop(4).Text($"Выручка сервиса по работам за период: {Money.FormatRub(view.WorksRevenue)}. " +
                        $"Доход с запчастей (продажа − закупка): {Money.FormatRub(view.PartsIncome)}.")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                    // Employees with no lines appear only in the summary table and get no
                    // breakdown section.
                    foreach (var row in view.Rows.Where(r => r.Lines.Count > 0))
                        c.Item().PaddingTop(12).Element(e => Breakdown(e, row));
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text(t =>
                    {
                        t.Span("Стр. ").FontSize(7);
                        // QuestPDF fills in the current page and total page count at render time,
                        // giving for example "Стр. 2 из 3".
                        t.CurrentPageNumber().FontSize(7);
                        t.Span(" из ").FontSize(7);
                        t.TotalPages().FontSize(7);
                    });
                    // printedAt is the clock value taken when CreateAsync ran, not the moment the
                    // PDF is rendered.
                    row.RelativeItem().AlignRight().Text($"Напечатано {printedAt:dd.MM.yyyy HH:mm}")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);
                });
            });
        }

        private void Summary(IContainer container)
        {
            container.Table(table =>
            {
                // The relative widths are 3:2:2:2:2. That gives the employee column 3/11 of the
                // table width and each of the other columns 2/11.
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(3);
                    cols.RelativeColumn(2);
                    cols.RelativeColumn(2);
                    cols.RelativeColumn(2);
                    cols.RelativeColumn(2);
                });

                table.Header(h =>
                {
                    h.Cell().Element(Head).Text("Сотрудник");
                    h.Cell().Element(Head).AlignRight().Text("Начислено");
                    h.Cell().Element(Head).AlignRight().Text("Выплачено за период");
                    h.Cell().Element(Head).AlignRight().Text("Долг на конец периода");
                    h.Cell().Element(Head).Text("Подпись");
                });

                // QuestPDF places cells left to right, so each employee must emit exactly five
                // cells in column order. Adding a column means adding a cell here, in the header
                // and in the totals row.
                foreach (var row in view.Rows)
                {
                    table.Cell().Element(Body).Column(c =>
                    {
                        c.Item().Text(row.Employee.FullName).SemiBold();
                        var position = row.Terms.PositionName;
                        if (position != null)
                            c.Item().Text(position).FontSize(7).FontColor(Colors.Grey.Darken2);
                        if (row.HasSpecial)
                            c.Item().Background(Colors.Amber.Lighten4).Text("в т. ч. особая оплата: " + row.SpecialText).FontSize(7);
                    });
                    table.Cell().Element(Body).AlignRight().Text(Money.Format(row.Total));
                    table.Cell().Element(Body).AlignRight().Text(Money.Format(row.PaidInPeriod));
                    table.Cell().Element(Body).AlignRight().Text(Money.Format(row.DebtAtEnd)).SemiBold();
                    // This cell under the signature column is left blank.
                    table.Cell().Element(Body).Text("");
                }

                // The totals sum over every row in view.Rows, including employees without
                // breakdown lines. The totals use the Head style so they stand out like the
                // header.
                table.Cell().Element(Head).Text("Итого");
                table.Cell().Element(Head).AlignRight().Text(Money.Format(view.Rows.Sum(r => r.Total)));
                table.Cell().Element(Head).AlignRight().Text(Money.Format(view.Rows.Sum(r => r.PaidInPeriod)));
                table.Cell().Element(Head).AlignRight().Text(Money.Format(view.Rows.Sum(r => r.DebtAtEnd)));
                table.Cell().Element(Head).Text("");
            });
        }

        private static void Breakdown(IContainer container, SalaryRow row)
        {
            container.Column(c =>
            {
                c.Item().Text(row.Employee.FullName + " — " + row.Terms.Describe()).SemiBold();
                c.Item().PaddingTop(2).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The relative widths are 2:5:1.4:0.8:1.4, a total of 10.6, so the
                        // description column gets about 47% of the width.
                        cols.RelativeColumn(2);
                        cols.RelativeColumn(5);
                        cols.RelativeColumn(1.4f);
                        cols.RelativeColumn(0.8f);
                        cols.RelativeColumn(1.4f);
                    });

                    table.Header(h =>
                    {
                        h.Cell().Element(Head).Text("Вид");
                        h.Cell().Element(Head).Text("Расшифровка");
                        h.Cell().Element(Head).AlignRight().Text("База");
                        h.Cell().Element(Head).AlignRight().Text("%");
                        h.Cell().Element(Head).AlignRight().Text("Сумма");
                    });
                    foreach (var line in row.Lines)
                    {
                        // Each call to this local function creates the next cell of the table, so
                        // the five calls below make one row. For a special line, every cell of
                        // that row gets the amber background.
                        IContainer Cell() => line.IsSpecial
                            ? Body(table.Cell()).Background(Colors.Amber.Lighten4)
                            : Body(table.Cell());
                        Cell().Text(line.KindCaption).FontSize(8).SemiBold();
                        Cell().Text(line.Text).FontSize(8);
                        Cell().AlignRight().Text(line.BaseText).FontSize(8);
                        // Percent is a nullable decimal. The format "0.##" drops trailing zeros,
                        // so 12.50 prints as "12.5" and 10 prints as "10". A null percent leaves
                        // the cell empty.
                        Cell().AlignRight().Text(line.Percent is decimal percent ? $"{percent:0.##}" : "").FontSize(8);
                        Cell().AlignRight().Text(Money.Format(line.Amount)).FontSize(8);
                    }
                    // The closing row still needs five cells to keep the grid aligned. Only the
                    // label and the total are filled.
                    table.Cell().Element(Body).Text("");
                    table.Cell().Element(Body).Text("Итого начислено").SemiBold();
                    table.Cell().Element(Body).Text("");
                    table.Cell().Element(Body).Text("");
                    table.Cell().Element(Body).AlignRight().Text(Money.Format(row.Total)).SemiBold();
                });
            });
        }

        /// <summary>
        /// Header and totals cells share a border, a grey background and padding. They also get a
        /// semibold default text style, which lets callers set only the text.
        /// </summary>
        private static IContainer Head(IContainer cell) => cell
            .Border(0.5f).BorderColor(Colors.Grey.Lighten1).Background(Colors.Grey.Lighten3).Padding(3)
            .DefaultTextStyle(t => t.SemiBold());

        /// <summary>
        /// MinHeight(16) keeps cells with empty text, such as the signature and filler cells, from
        /// collapsing the row.
        /// </summary>
        private static IContainer Body(IContainer cell) => cell
            .Border(0.5f).BorderColor(Colors.Grey.Lighten1).MinHeight(16).Padding(3);
    }
}
