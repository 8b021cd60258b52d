/*
 * Runs the supplier services end to end against a SupplierStand. Each test registers suppliers and
 * products, seeds the stand's shops, calls the program's services and then checks the result in
 * the base or in the shop. Shop prices are given as decimals and come back multiplied by 100, so
 * 800m becomes 80000. Quantities are whole pieces multiplied by 1000, so a wish of 2000 asks for
 * two pieces. xUnit builds a new instance for every test, so each case starts a fresh stand in
 * InitializeAsync and disposes it afterwards, and no state carries over.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Reports;
using VelvoRix.Services.Suppliers;
using VelvoRix.Services.Tires;

namespace VelvoRix.Tests.Suppliers;

/// <summary>Работа с поставщиками через службы программы; сайты поставщиков — стенд на loopback.</summary>
public sealed class SupplierJobTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned by InitializeAsync before every test and released by DisposeAsync after it.
    /// </summary>
    private SupplierStand _stand = null!;

    public async Task InitializeAsync() => _stand = await SupplierStand.StartAsync();

    public async Task DisposeAsync() => await _stand.DisposeAsync();

    [Theory]
    [InlineData(SupplierApiKind.Autorus)]
    [InlineData(SupplierApiKind.Armtek)]
    [InlineData(SupplierApiKind.Autotrade)]
    [InlineData(SupplierApiKind.Rossko)]
    [InlineData(SupplierApiKind.Autopiter)]
    public async Task Article_is_searched_at_two_suppliers_and_the_fastest_covering_offer_is_chosen(SupplierApiKind kind)
    {
        var shate = await _stand.SupplierAsync("Шате-М", SupplierApiKind.ShateM);
        var other = await _stand.SupplierAsync("Другой", kind);
        var shop = _stand.Shop(kind);
        var product = await _stand.ProductAsync("OC 90", "KNECHT", "Фильтр масляный");
        // Shop rows are article, brand, name, price, stock and days. The two "OC 90" rows tie at 2
        // days, and the third row is spelled "OC90" and takes 9 days.
        _stand.Server.ShateM.Add("OC 90", "KNECHT", "Фильтр", 1000m, 5, 2);
        _stand.Server.ShateM.Add("OC 90", "KNECHT", "Фильтр", 800m, 5, 2);
        _stand.Server.ShateM.Add("OC90", "KNECHT", "Фильтр", 500m, 5, 9);
        // Stock is 1, but the wish needs 2 pieces, so this row is listed yet can never be chosen.
        shop.Add("OC 90", "KNECHT", "Фильтр", 600m, 1, 1);      // одной штуки мало
        shop.Add("OC 90", "KNECHT", "Фильтр", 700m, 10, 4);
        shop.Add("OC 90", "MAHLE", "Фильтр", 100m, 10, 1);      // чужая марка

        var ordering = _stand.Get<SupplierOrderingService>();
        var atShate = (await ordering.OffersAsync(shate, [new OrderWish(product, 2000)])).Rows.Single();
        var atOther = (await ordering.OffersAsync(other, [new OrderWish(product, 2000)])).Rows.Single();

        // At ShateM all three rows count, so the unspaced article also matches; of the two fastest
        // rows at 2 days the cheaper 800 wins, giving 80000. At the other supplier MAHLE is
        // dropped and the 1-piece row cannot cover the wish, so 700 at 4 days wins, giving 70000.
        Assert.Equal(3, atShate.Offers.Count);
        Assert.Equal(80000, atShate.Chosen.Offer.Price);
        Assert.Equal(2, atOther.Offers.Count);
        Assert.Equal(70000, atOther.Chosen.Offer.Price);
    }

    [Theory]
    [InlineData(SupplierApiKind.ShateM)]
    [InlineData(SupplierApiKind.Rossko)]
    [InlineData(SupplierApiKind.Autopiter)]
    [InlineData(SupplierApiKind.FourTochki)]
    public async Task Order_placed_with_a_supplier_becomes_a_receipt_and_is_tracked_to_delivered(SupplierApiKind kind)
    {
        var supplier = await _stand.SupplierAsync("Поставщик", kind);
        var shop = _stand.Shop(kind);
        var product = await _stand.ProductAsync("OC 90", "KNECHT", "Фильтр масляный");
        shop.Add("OC 90", "KNECHT", "Фильтр", 1000m, 5, 3);
        var ordering = _stand.Get<SupplierOrderingService>();
        var row = (await ordering.OffersAsync(supplier, [new OrderWish(product, 2000)])).Rows.Single();

        // Two pieces are ordered from a shop stock of 5; the shop showing 3 afterwards proves the
        // order reached the stand.
        var result = await ordering.OrderAsync(supplier, [new PurchaseLine(product, row.Chosen, 2000)], SupplierPaymentMethod.Cash);
        var number = Assert.Single(result.Numbers);
        Assert.Equal(3, shop.Catalog[0].Stock);
        // RefreshAsync must report at least one change after Deliver before the receipt reads as
        // delivered.
        shop.Deliver(number);
        Assert.True(await _stand.Get<SupplierTrackingService>().RefreshAsync() > 0);

        await using var db = await _stand.OpenAsync();
        var receipt = await db.Receipts.Include(r => r.Lines).SingleAsync();
        Assert.Equal((number, ReceiptDelivery.Delivered), (receipt.ExternalOrderId, receipt.Delivery));
        // The receipt line holds 2000 for two pieces and 100000, which is 1000 multiplied by 100.
        Assert.Equal((product.Id, 2000L, 100000L, true), (receipt.Lines[0].ProductId, receipt.Lines[0].Quantity, receipt.Lines[0].Price, receipt.Lines[0].IsDelivered));
    }

    [Theory]
    [InlineData(SupplierApiKind.Armtek, "Армтек отклонил позицию OC 90 KNECHT")]
    [InlineData(SupplierApiKind.ForumAuto, "Форум-Авто убрал позицию OC 90 KNECHT")]
    public async Task Cheaper_offer_for_a_part_already_ordered_is_found_at_another_supplier_and_the_old_position_is_cancelled(SupplierApiKind kind, string said)
    {
        var shop = _stand.Shop(kind);
        var first = await _stand.SupplierAsync(shop.Name, kind);
        // Autorus has no branch of its own in SupplierStand.Shop, so the Abcp shop answers it and
        // holds the cheaper offer.
        await _stand.SupplierAsync("Авторусь", SupplierApiKind.Autorus);
        var product = await _stand.ProductAsync("OC 90", "KNECHT", "Фильтр масляный");
        shop.Add("OC 90", "KNECHT", "Фильтр", 1000m, 5, 5);
        _stand.Server.Abcp.Add("OC 90", "KNECHT", "Фильтр", 300m, 5, 2);
        var ordering = _stand.Get<SupplierOrderingService>();
        var row = (await ordering.OffersAsync(first, [new OrderWish(product, 1000)])).Rows.Single();
        // One piece is ordered from the first supplier at 1000, after 5 days.
        await ordering.OrderAsync(first, [new PurchaseLine(product, row.Chosen, 1000)], SupplierPaymentMethod.Cash);

        var cheaper = _stand.Get<CheaperReorderService>();
        Assert.Equal(1, await cheaper.CheckFollowedAsync());
        var suggestion = Assert.Single(await cheaper.SuggestionsAsync());
        // For the one piece ordered, the suggestion is 300 × 100 = 30000 and the saving is 100000
        // − 30000 = 70000.
        Assert.Equal(("Авторусь", 30000L, 70000L), (suggestion.ToSupplierName, suggestion.Price, suggestion.Saving));
        // CancelOldAsync returns the supplier's own wording, and the stand must mark its single
        // order line as cancelled.
        Assert.StartsWith(said, await cheaper.CancelOldAsync(suggestion));
        Assert.True(shop.Orders.Single().Lines.Single().Cancelled);
    }

    [Fact]
    public async Task Invoice_files_become_receipts_with_lines_matched_to_products()
    {
        var supplier = await _stand.SupplierAsync("Шате-М", SupplierApiKind.ShateM);
        var filter = await _stand.ProductAsync("OC 90", "KNECHT", "Фильтр масляный");
        var mann = await _stand.ProductAsync("W 712/75", "MANN", "Фильтр масляный MANN");
        var dir = Directory.CreateTempSubdirectory("velvorix-invoices").FullName;
        var upd = Path.Combine(dir, "ON_NSCHFDOPPR_5.xml");
        // The UPD has 2 pieces of OC 90 KNECHT with a total of 2400.00, which yields 2000 at
        // 120000, that is 1200 per piece × 100. It also has a delivery row with no article.
        new XElement("Файл", new XElement("Документ",
            new XElement("СвСчФакт", new XAttribute("НомерДок", "УПД-5"), new XAttribute("ДатаДок", "01.12.2026")),
            new XElement("ТаблСчФакт",
                new XElement("СведТов", new XAttribute("НаимТов", "Фильтр масляный"), new XAttribute("КолТов", "2"),
                    new XAttribute("СтТовУчНал", "2400.00"), new XAttribute("ОКЕИ_Тов", "796"),
                    new XElement("ДопСведТов", new XAttribute("АртикулТов", "OC 90")),
                    new XElement("ИнфПолФХЖ2", new XAttribute("Идентиф", "бренд"), new XAttribute("Значен", "KNECHT"))),
                new XElement("СведТов", new XAttribute("НаимТов", "Доставка"), new XAttribute("КолТов", "1"), new XAttribute("СтТовУчНал", "300"))))).Save(upd);
        // The order number 77 comes from the table title. The Money cell 50000 reaches the receipt
        // unchanged, while a quantity of 3 becomes 3000.
        var table = new ReportTable("Счёт № 77 от 01.12.2026", "", new ReportColumn("Артикул"), new ReportColumn("Производитель"),
            new ReportColumn("Наименование"), new ReportColumn("Кол-во", ReportColumnKind.Number), new ReportColumn("Цена", ReportColumnKind.Money));
        table.Add("W 712/75", "MANN", "Фильтр масляный MANN", 3, 50000L);
        var xlsx = Path.Combine(dir, "invoice.xlsx");
        XlsxWriter.Save(table, xlsx);

        var api = _stand.Get<SupplierApiService>();
        // Both formats are read in one static call, and a parse failure would show up in Errors.
        var files = SupplierApiService.ReadInvoices([upd, xlsx]);
        Assert.Empty(files.Errors);
        // ViewsAsync pairs invoice lines with products. Each import line carries the matched
        // product's Id, or null when nothing matched.
        var views = await api.ViewsAsync(supplier, [.. files.Invoices.Select(i => i.Order)]);
        var receipts = await api.CreateReceiptsAsync(supplier,
            [.. views.Select(v => new SupplierOrderImport(v.Order, [.. v.Lines.Select(l => new SupplierLineImport(l.Line, l.Product?.Id))]))]);

        // Receipts follow the order of the input files.
        Assert.Equal(["УПД-5", "77"], receipts.Select(r => r.ExternalOrderId));
        Assert.Equal([(filter.Id, 2000L, 120000L), (mann.Id, 3000L, 50000L)],
            receipts.Select(r => (r.Lines[0].ProductId, r.Lines[0].Quantity, r.Lines[0].Price)));
    }

    [Fact]
    public async Task New_tyres_are_found_by_size_at_4tochki_cheapest_covering_offer_first()
    {
        var supplier = await _stand.SupplierAsync("4tochki", SupplierApiKind.FourTochki);
        _stand.Server.FourTochki.Add("T1", "Nokian", "Hakkapeliitta", 6000m, 8, 1, "205/55R16");
        _stand.Server.FourTochki.Add("T2", "Cordiant", "Snow Cross", 4000m, 2, 1, "205/55R16");    // четырёх нет
        _stand.Server.FourTochki.Add("T2", "Cordiant", "Snow Cross", 4500m, 10, 3, "205/55R16");
        _stand.Server.FourTochki.Add("T3", "Kama", "Euro", 3000m, 10, 1, "195/65R15");            // другой размер

        // Here 4000 means four tyres. T3 is the wrong size, and the 2-piece T2 row cannot cover
        // four, so Cordiant's best row is 4500 with 10 in stock.
        var (items, _) = await _stand.Get<TireSupplierService>().FindTyresAsync(supplier, new TyreQuery(205, 55, 16), 4000);

        Assert.Equal([("Cordiant", 450000L), ("Nokian", 600000L)], items.Select(i => (i.Item.Brand, i.Best.Price)));
        // 12000 is both Cordiant T2 rows added together, 2 + 10 pieces, so availability sums all
        // rows of one item.
        Assert.Equal(12000, items[0].Available);
    }

    [Fact]
    public async Task Disks_are_found_at_4tochki_by_diameter_bolt_pattern_and_offset()
    {
        var supplier = await _stand.SupplierAsync("4tochki", SupplierApiKind.FourTochki);
        _stand.Server.FourTochki.Add("D1", "Replay", "TY105", 7000m, 8, 1, "6.5x16 5x114.3 ET45 D60.1");
        _stand.Server.FourTochki.Add("D2", "Replay", "TY106", 6000m, 8, 1, "6.5x16 5x100 ET45 D56.1");     // другая разболтовка
        _stand.Server.FourTochki.Add("D3", "K&K", "Кастор", 5000m, 8, 1, "7x17 5x114.3 ET45 D67.1");        // другой диаметр

        // D2 fails on the 5x100 bolt pattern and D3 on diameter 17, so only D1 remains at 7000 ×
        // 100.
        var (items, _) = await _stand.Get<TireSupplierService>().FindDisksAsync(supplier, new DiskQuery(null, 16, 5, 114.3m, 45), 4000);

        Assert.Equal(("D1", 700000L), (Assert.Single(items).Item.Code, items[0].Best.Price));
    }

    [Theory]
    [InlineData(SupplierApiKind.ShateM, "Шате-М: ключ API не подходит — проверьте его или попросите новый у менеджера Шате-М.")]
    [InlineData(SupplierApiKind.Autorus, "Авторусь: Неверный логин или пароль (код 102).")]
    [InlineData(SupplierApiKind.AutoEuro, "АвтоЕвро: API-ключ не подходит (Unauthorized).")]
    [InlineData(SupplierApiKind.FourTochki, "4tochki: логин или пароль не подходят")]
    [InlineData(SupplierApiKind.ForumAuto, "логин или пароль не подходят — проверьте данные веб-сервиса (не сайта) Форум-Авто")]
    [InlineData(SupplierApiKind.Ixora, "Иксора: ключ безопасности (AuthCode) не принят")]
    [InlineData(SupplierApiKind.Armtek, "Армтек: логин или пароль не подходят (Неверный логин или пароль)")]
    [InlineData(SupplierApiKind.Autotrade, "Автотрейд: Неверный ключ авторизации (код 1001). Проверьте API-ключ")]
    [InlineData(SupplierApiKind.Rossko, "Росско: Неверная пара ключей KEY1 и KEY2")]
    [InlineData(SupplierApiKind.Autopiter, "Автопитер: номер клиента или пароль не подходят — проверьте их на сайте autopiter.ru.")]
    public async Task Connection_test_with_a_wrong_password_is_reported_as_the_client_words_it(SupplierApiKind kind, string said)
    {
        var api = _stand.Get<SupplierApiService>();
        var supplier = await _stand.SupplierAsync("Поставщик", kind);

        // With no secret given, the test uses the keys that SupplierAsync saved, and these must
        // pass.
        var saved = await api.TestAsync(supplier, "Поставщик", _stand.Form(kind, "client", null));
        // The wrong secret is padded to 32 characters, and the client's error text must begin with
        // the expected wording.
        var wrong = await api.TestAsync(supplier, "Поставщик", _stand.Form(kind, "client", "wrong".PadRight(32, '0')));

        Assert.True(saved.Ok, saved.Message);
        Assert.False(wrong.Ok);
        Assert.StartsWith(said, wrong.Message);
    }
}
