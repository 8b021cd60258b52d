/*
 * Checks the report catalog and the accounting export against the shop that ReportShop builds once
 * for the whole class, so every expected figure follows from its entered documents. Reports are
 * looked up by title and built for a period ending on the shop's final day, reaching back a given
 * number of days. A total is read from the last styled row under the named column. Other tests
 * check the period guard, the day summary, the xlsx round trip and the XML accounting file.
 */
using System.Xml.Linq;
using VelvoRix.Services;
using VelvoRix.Services.Accounting;
using VelvoRix.Services.Reports;

namespace VelvoRix.Tests.Reports;

public sealed class ReportTests(ReportShop shop) : IClassFixture<ReportShop>
{
    /// <summary>
    /// back widens the period: 0 is the final day alone, 7 takes in the previous week's order and 8
    /// also the two receipts.
    /// </summary>
    private ReportParameters Today(int option = 0, int back = 0) => new(shop.Today.AddDays(-back), shop.Today, option, 1);

    /// <summary>
    /// Single throws if no report, or more than one, has this title.
    /// </summary>
    private async Task<ReportTable> BuildAsync(string title, int option = 0, int back = 0) =>
        await shop.Get<ReportService>().Catalog.Single(r => r.Title == title).Build(Today(option, back));

    [Fact]
    public async Task Every_report_of_the_catalog_builds_with_each_of_its_options()
    {
        var catalog = shop.Get<ReportService>().Catalog;
        // Adding or removing a report from the catalog changes this count.
        Assert.Equal(21, catalog.Count);
        // A report without options is still built once, with option 0.
        foreach (var report in catalog)
            foreach (var option in Enumerable.Range(0, Math.Max(1, report.Options.Count)))
                Assert.False(string.IsNullOrEmpty((await report.Build(Today(option))).Title), report.Title);
    }

    /// <summary>
    /// Worked figures: revenue 470_000 is 150_000 of work plus 4 × 80_000 of oil, and profit
    /// 270_000 subtracts the 4 × 50_000 purchase cost. Stock left is 6 × 50_000, and purchases over
    /// eight days are 2 × 5 × 50_000. Top clients over seven days add the earlier 150_000 order.
    /// </summary>
    [Theory]
    [InlineData("Выручка и прибыль", 0, "Выручка, ₽", 470_000)]
    [InlineData("Прибыль по нарядам", 0, "Прибыль, ₽", 270_000)]
    [InlineData("Средний чек и клиенты", 2, "Выручка, ₽", 470_000)]
    [InlineData("Работы", 1, "Сумма, ₽", 150_000)]
    [InlineData("Продажи запчастей", 0, "Закупка, ₽", 200_000)]
    [InlineData("Выработка механиков", 0, "Выработка, ₽", 150_000)]
    [InlineData("Остатки на дату", 1, "Сумма по закупке, ₽", 300_000)]
    [InlineData("Остатки на дату", 1, "Сумма по продаже, ₽", 300_000)]
    [InlineData("Движение товара", 1, "Продано, ₽", 200_000)]
    [InlineData("Закупки по поставщикам", 0, "Сумма по накладным, ₽", 500_000, 8)]
    [InlineData("Движение денег по кассам", 1, "Пришло, ₽", 470_000)]
    [InlineData("Топ клиентов", 0, "Выручка, ₽", 620_000, 7)]
    public async Task Report_totals_agree_with_what_was_entered(string title, int option, string column, long expected, int back = 0)
    {
        var table = await BuildAsync(title, option, back);
        // IndexOf gives -1 for an unknown header, and the indexing below then throws.
        var at = table.Columns.Select(c => c.Header).ToList().IndexOf(column);
        // The last row whose style is not Normal is taken as the total row.
        Assert.Equal(expected, Convert.ToInt64(table.Rows.Last(r => r.Style != ReportRowStyle.Normal).Values[at]));
    }

    [Fact]
    public async Task A_period_ending_before_it_starts_is_refused()
    {
        var ex = await Assert.ThrowsAsync<ServiceException>(() => shop.Get<ReportService>().RevenueAsync(shop.Today, shop.Today.AddDays(-1), TimeGrouping.Day));
        Assert.Equal("Конец периода раньше начала.", ex.Message);
    }

    [Fact]
    public async Task Day_summary_compares_with_the_same_day_a_week_before()
    {
        var summary = await shop.Get<ReportService>().SummaryAsync(shop.Today, shop.Today);

        // The final day has one closed order: 4 700 ₽ revenue, four pieces costing 2 000 ₽ and 1
        // 500 ₽ of work.
        Assert.Equal((1, 470_000L, 200_000L, 150_000L), (summary.Closed, summary.Revenue, summary.PartsCost, summary.Works));
        Assert.Equal(shop.Today.AddDays(-7), summary.Previous!.From);
        // The comparison day holds the work-only order, so its parts are zero, and the comparison
        // goes back only one level.
        Assert.Equal((1, 150_000L, 0L), (summary.Previous.Closed, summary.Previous.Revenue, summary.Previous.Parts));
        Assert.Null(summary.Previous.Previous);
    }

    [Fact]
    public async Task An_exported_report_opens_as_a_workbook_with_its_rows()
    {
        var table = await BuildAsync("Выручка и прибыль");
        // A unique name in the temp folder keeps parallel runs apart; the finally block removes
        // the file even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"velvorix-{Guid.NewGuid():N}.xlsx");
        try
        {
            XlsxWriter.Save(table, path);
            // The workbook has one sheet; the title is in its first row and the column headers in
            // its fourth.
            var rows = Assert.Single(ExcelSheets.Read(path));
            Assert.Equal("Выручка и прибыль", rows[0][0]);
            Assert.Equal(table.Columns.Select(c => (object?)c.Header), rows[3]);
            var total = rows.Single(r => Equals(r[0], "Итого"));
            // Money cells are read back in rubles, so 470_000 kopecks shows as 4 700.
            Assert.Equal((1d, 4_700d), (total[1], total[5]));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task The_1C_file_holds_the_sale_with_its_buyer_items_and_VAT_and_the_receipt()
    {
        // Individual buyers and supplier receipts are switched on, so both kinds of documents
        // appear in the file.
        var options = AccountingExportSettings.Default with { Persons = PersonBuyers.Individuals, Receipts = true };
        // The period starts eight days back so that it includes the two receipts.
        var (export, file) = await shop.Get<AccountingExportService>().FileAsync(shop.Today.AddDays(-8), shop.Today, options);

        using var stream = new MemoryStream();
        file.Save(stream);
        // Save leaves the stream at its end; rewinding lets XDocument read it from the start.
        stream.Position = 0;
        // Documents and catalog entries sit under the root's last child, and the namespace is
        // taken from that element.
        var body = XDocument.Load(stream).Root!.Elements().Last();
        XNamespace ns = body.Name.Namespace;
        Assert.Equal(["Иванов Иван", "Автодок"], body.Elements(ns + "Справочник.Контрагенты").Select(p => p.Descendants(ns + "Наименование").First().Value));
        Assert.Equal(["Замена масла", "Масло моторное"], body.Elements(ns + "Справочник.Номенклатура").Select(i => i.Element(ns + "Наименование")!.Value).Order());
        var sales = body.Elements(ns + "Документ.РеализацияТоваровУслуг").ToList();
        // Sales are written in rubles with two decimals: the two orders of 1 500 and 4 700 ₽.
        Assert.Equal(["1500.00", "4700.00"], sales.Select(s => s.Element(ns + "Сумма")!.Value).Order());
        var lines = sales.SelectMany(s => s.Descendants(ns + "Строка")).ToList();
        // The rate follows the organization's Rate22 VAT mode set in ReportShop.
        Assert.All(lines, l => Assert.Equal("НДС22", l.Element(ns + "СтавкаНДС")!.Value));
        // VAT amounts are parsed with the invariant culture, since the file uses a dot, then
        // scaled by 100 to compare with VatTotal in kopecks.
        Assert.Equal(export.Sales.Sum(s => s.VatTotal), lines.Sum(l => (long)(decimal.Parse(l.Element(ns + "СуммаНДС")!.Value, System.Globalization.CultureInfo.InvariantCulture) * 100)));
        // Both 2 500 ₽ receipts appear, one cashless and one paid in cash; ordering puts "false"
        // first.
        Assert.Equal([("2500.00", "false"), ("2500.00", "true")], body.Elements(ns + "Документ.ПоступлениеТоваровУслуг")
            .Select(r => (r.Element(ns + "Сумма")!.Value, r.Element(ns + "ОплатаНаличными")!.Value)).Order());
        Assert.Empty(file.Skipped);
    }

    [Fact]
    public async Task A_period_with_nothing_in_it_gives_no_1C_file()
    {
        // Twenty to thirty days back lies before every document ReportShop posts.
        var ex = await Assert.ThrowsAsync<ServiceException>(() => shop.Get<AccountingExportService>()
            .FileAsync(shop.Today.AddDays(-30), shop.Today.AddDays(-20), AccountingExportSettings.Default));
        Assert.Contains("выгружать нечего", ex.Message);
    }
}
