/*
 * Tests importing products and clients from .xlsx files that the program itself writes, with each
 * test on a fresh TestHost disposed at its end. Xlsx turns header-and-kind pairs plus rows into a
 * ReportTable and saves it with XlsxWriter into the host's data folder. Product imports then read
 * that file, guess each column's field from its header and pass that mapping to
 * TableImportService. The checks go through ProductService, ClientService or the database to see
 * what the import created, skipped or left alone.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Import;
using VelvoRix.Services.Reports;
using VelvoRix.Services.Stock;
using Kind = VelvoRix.Services.Reports.ReportColumnKind;

namespace VelvoRix.Tests.Stock;

public sealed class ImportTests
{
    /// <summary>Книга .xlsx, записанная программой (XlsxWriter): сверху название, ниже шапка и строки.</summary>
    private static string Xlsx(TestHost shop, (string Header, Kind Kind)[] columns, params object?[][] rows)
    {
        // The title becomes the sheet's top row, so the importer has to find the header below it.
        var table = new ReportTable("Выгрузка", "", columns.Select(c => new ReportColumn(c.Header, c.Kind)).ToArray());
        foreach (var row in rows) table.Add(row);
        // Unique names keep files apart inside the host's data folder.
        var path = Path.Combine(shop.Paths.DataDir, $"{Guid.NewGuid():N}.xlsx");
        XlsxWriter.Save(table, path);
        return path;
    }

    private static readonly (string, Kind)[] ProductColumns =
        [("Артикул", Kind.Text), ("Бренд", Kind.Text), ("Наименование", Kind.Text), ("Группа", Kind.Text),
         ("Цена", Kind.Money), ("Остаток", Kind.Quantity), ("Закупочная цена", Kind.Money)];

    private static async Task<TableImportResult> ImportProductsAsync(TestHost shop, params object?[][] rows)
    {
        var file = TableImportService.ReadProducts(Xlsx(shop, ProductColumns, rows));
        // Guess maps columns by header through ProductFieldOf, and its result is used unchanged,
        // so these tests rely on the ProductColumns headers being recognized.
        return await shop.Get<TableImportService>().ProductsAsync(file, TableImportService.Guess(file, TableImportService.ProductFieldOf));
    }

    [Fact]
    public async Task A_product_table_imports_with_prices_groups_and_stock_and_a_row_without_a_name_is_reported()
    {
        await using var shop = await TestHost.StartAsync();

        // Rows hold money in kopecks and stock in thousandths: the filter is 3 pieces at a 300 ₽
        // cost with a 450 ₽ price, and the brake pads have no stock or cost.
        var result = await ImportProductsAsync(shop,
            ["OC90", "Knecht", "Фильтр масляный", "Фильтры", 45_000L, 3_000L, 30_000L],
            ["5W40-1", "Shell", null, "Масла", 90_000L, 1_000L, 50_000L],
            ["BP-11", "TRW", "Колодки тормозные", "Тормоза", 250_000L, null, null]);

        var items = await shop.Get<ProductService>().SearchAsync(null);
        // The row without a name is dropped, and the other two come back ordered by name, which
        // puts the filter second.
        Assert.Equal(["Колодки тормозные", "Фильтр масляный"], items.Select(i => i.Product.Name));
        var filter = items[1];
        // The stock value is 3 × 300 ₽ = 900 ₽, taken from the row's purchase price.
        Assert.Equal((45_000L, "Фильтры", 3_000L, 90_000L), (filter.Product.ManualPrice, filter.Product.ProductGroup?.Name, filter.Stock, filter.StockValue));
        Assert.Equal(0, items[0].Stock);
        Assert.Contains("нет наименования", Assert.Single(result.Problems));
        // Imported stock arrives through an inventory document, and a report file is written as
        // well.
        Assert.NotNull(result.Inventory);
        Assert.True(File.Exists(result.ReportPath));
    }

    [Fact]
    public async Task A_known_product_is_not_changed_and_its_repeated_rows_add_up_to_one_stock_at_the_average_cost()
    {
        await using var shop = await TestHost.StartAsync();
        await using (var db = await shop.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            var unit = (await db.Units.FirstAsync(u => u.Name == "шт")).Id;
            // The saved product differs from the import rows only by a space in the article and by
            // letter case in the brand, yet the rows match it.
            await shop.Get<ProductService>().SaveAsync(new ProductData(0, "OC 90", "KNECHT", "Фильтр", unit, null, 1_000, null));
        }

        var result = await ImportProductsAsync(shop,
            ["OC90", "Knecht", "Фильтр масляный", "Фильтры", 45_000L, 3_000L, 30_000L],
            ["OC90", "Knecht", "Фильтр масляный", "Фильтры", 45_000L, 2_000L, 36_000L]);

        // A single item shows that both rows went to the existing product instead of creating a
        // new one.
        var filter = Assert.Single(await shop.Get<ProductService>().SearchAsync(null));
        Assert.Equal(("Фильтр", 1_000L), (filter.Product.Name, filter.Product.ManualPrice));
        // The average cost comes to 1 620 ₽ / 5 = 324 ₽ a piece.
        Assert.Equal((5_000, 162_000), (filter.Stock, filter.StockValue));   // (3 × 300 + 2 × 360) ₽
        // The known product keeps its own name and price, and the summary counts it as unchanged.
        Assert.Contains("не изменены: 1", result.Summary);
    }

    /// <summary>
    /// Headers follow a flat scheme in which the bracketed numbers index a client's contact people,
    /// their contacts and the client's cars.
    /// </summary>
    private static readonly string[] AutoDealerColumns =
        ["Идентификатор", "Тип клиента", "Наименование в программе", "Контактная персона[1].Фамилия", "Контактная персона[1].Имя",
         "Контактная персона[1].Контакты[1].Тип", "Контактная персона[1].Контакты[1].Значение",
         "Автомобиль[1].Идентификатор", "Автомобиль[1].Марка", "Автомобиль[1].Модель", "Автомобиль[1].Госномер", "Автомобиль[1].VIN",
         "Автомобиль[2].Идентификатор", "Автомобиль[2].Марка", "Автомобиль[2].Модель", "Автомобиль[2].Госномер"];

    [Fact]
    public async Task An_AutoDealer_client_file_imports_clients_with_their_cars_once()
    {
        await using var shop = await TestHost.StartAsync();
        // Client 101 is a person with two cars; client 102 is a company with one phone and no
        // contact person or cars.
        var path = Xlsx(shop, AutoDealerColumns.Select(c => (c, Kind.Text)).ToArray(),
            ["101", "ФЛ", "Петров", "Петров", "Пётр", "Мобильный", "+7 912 000-11-22",
             "c1", "TOYOTA", "CAMRY", "А123ВС96", "XW7BF4FK10S123456", "c2", "KIA", "RIO", "В456ОР96"],
            ["102", "ЮЛ", "ООО Ромашка", null, null, "Телефон", "8 343 222-33-44", null, null, null, null, null, null, null, null, null]);
        var import = shop.Get<AutoDealerImportService>();

        var first = await import.ImportAsync(path);
        // A second run over the same file has to recognize everything imported the first time.
        var again = await import.ImportAsync(path);

        Assert.Equal((2, 1, 2), (first.Clients, first.Companies, first.Cars));
        // Nothing is added again: both clients and both cars are counted as known.
        Assert.Equal((0, 2, 0, 2), (again.Clients, again.KnownClients, again.Cars, again.KnownCars));
        await using var db = await shop.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // The external id carries an "AD:" prefix before the file's identifier.
        var petrov = await db.Clients.SingleAsync(c => c.ExternalId == "AD:101");
        // The name is built from the contact person's surname and first name, not from the program
        // name column.
        Assert.Equal("Петров Пётр", petrov.Name);
        Assert.Equal(["А123ВС96", "В456ОР96"], (await shop.Get<ClientService>().GetCarsAsync(petrov.Id)).Select(c => c.PlateNumber).Order());
    }
}
