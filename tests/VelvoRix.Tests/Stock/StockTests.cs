/*
 * Tests stock accounting through the services, each on a fresh TestHost: receipts, write-offs,
 * supplier returns, inventories, work packages, reservation by work orders, the reorder list,
 * supplier payments and hand-typed quantities. ReceiveAsync seeds a supplier, two products and a
 * receipt of 10 oil at 500 ₽ and 4 filters at 300 ₽, 6 200 ₽ in all. It posts that receipt
 * cashless unless told not to. Tests then read quantity, reserve and cost through StockOf. Money
 * is in kopecks and quantities in thousandths, so 10_000 is ten pieces and 50_000 is 500 ₽.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;

namespace VelvoRix.Tests.Stock;

public sealed class StockTests
{
    /// <summary>
    /// Positions of the two products in the id array that ReceiveAsync returns.
    /// </summary>
    private const int Oil = 0, Filter = 1;

    /// <summary>Поставщик, два товара и их приход: масло 10 шт по 500 ₽, фильтр 4 шт по 300 ₽. Возвращает Id: поставщик, товары, приход.</summary>
    private static async Task<(int Supplier, int[] Products, int Receipt)> ReceiveAsync(TestHost shop, bool post = true)
    {
        await using var db = await shop.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // The "шт" unit is taken from the host's seeded rows.
        var unit = (await db.Units.FirstAsync(u => u.Name == "шт")).Id;
        var supplier = await shop.AddAsync(new Supplier { Name = "Автодок" });
        var products = shop.Get<ProductService>();
        int[] ids =
        [
            (await products.SaveAsync(new ProductData(0, "5W40-1", "Shell", "Масло моторное", unit, "Масла", null, null))).Id,
            (await products.SaveAsync(new ProductData(0, "OC90", "Knecht", "Фильтр масляный", unit, "Фильтры", null, null))).Id,
        ];
        var receipts = shop.Get<ReceiptService>();
        // The receipt is dated by the host's clock and numbered "77".
        var receipt = await receipts.SaveAsync(new ReceiptData(0, Now(shop), supplier, "77", null,
            [new ReceiptLineData(ids[Oil], 10_000, 50_000), new ReceiptLineData(ids[Filter], 4_000, 30_000)]));
        // With post false the receipt stays a draft, so a test can post it with a payment of its
        // own.
        if (post) await receipts.PostAsync(receipt.Id, SupplierPaymentData.Cashless);
        return (supplier, ids, receipt.Id);
    }

    /// <summary>
    /// Reads the IClock registered in the host, so dates follow whatever clock it holds.
    /// </summary>
    private static DateTime Now(TestHost shop) => shop.Get<IClock>().Now;

    /// <summary>
    /// Assert.Single fails unless exactly one item comes back for the product.
    /// </summary>
    private static async Task<ProductStockItem> StockOf(TestHost shop, int product) =>
        Assert.Single(await shop.Get<ProductService>().StockOfAsync([product]));

    /// <summary>
    /// An order at the current moment with only the given works and parts; the other fields are
    /// left empty or zero.
    /// </summary>
    private static WorkOrderData Order(TestHost shop, int client, IReadOnlyList<WorkLineData> works, IReadOnlyList<PartLineData> parts) =>
        new(0, Now(shop), client, null, null, "ТО", null, 0, 0, null, works, parts);

    [Fact]
    public async Task A_posted_receipt_raises_stock_and_its_cost_and_unposting_lowers_them_back()
    {
        await using var shop = await TestHost.StartAsync();
        var (_, ids, receipt) = await ReceiveAsync(shop);

        var oil = await StockOf(shop, ids[Oil]);
        // The stock value is 10 × 500 ₽ = 5 000 ₽, and the last purchase price is the receipt's
        // 500 ₽.
        Assert.Equal((10_000, 500_000, 50_000L), (oil.Stock, oil.StockValue, oil.LastPurchasePrice));
        // 4 × 300 ₽ = 1 200 ₽.
        Assert.Equal(120_000, (await StockOf(shop, ids[Filter])).StockValue);

        // Unposting brings both products back to zero quantity and zero value.
        await shop.Get<ReceiptService>().UnpostAsync(receipt);
        Assert.Equal(0, (await StockOf(shop, ids[Oil])).Stock);
        Assert.Equal(0, (await StockOf(shop, ids[Filter])).StockValue);
    }

    [Fact]
    public async Task A_write_off_and_a_return_to_the_supplier_lower_the_stock()
    {
        await using var shop = await TestHost.StartAsync();
        var (supplier, ids, _) = await ReceiveAsync(shop);
        var employee = await shop.AddAsync(new Employee { FullName = "Сидоров Олег" });
        var returns = shop.Get<SupplierReturnService>();

        // Writing off 2 oil costs 2 × 500 ₽ = 1 000 ₽ and leaves 8 pieces worth 4 000 ₽.
        var writeOff = await shop.Get<WriteOffService>().CreateAsync(Now(shop), "Пролито", [new StockLineData(ids[Oil], 2_000)]);
        // Returns go by batch, so the filter's batch from this supplier is looked up first.
        var batch = (await returns.AvailableAsync(supplier)).Single(b => b.Product.Id == ids[Filter]);
        // One filter goes back against the supplier's account, leaving 3.
        await returns.CreateAsync(supplier, Now(shop), null, [new ReturnLineData(batch.BatchId, 1_000)], employee, SupplierRefundData.OnAccount);

        Assert.Equal(100_000, Assert.Single(writeOff.Lines).Cost);
        Assert.Equal((8_000, 400_000), ((await StockOf(shop, ids[Oil])).Stock, (await StockOf(shop, ids[Oil])).StockValue));
        Assert.Equal(3_000, (await StockOf(shop, ids[Filter])).Stock);
    }

    [Fact]
    public async Task An_inventory_with_a_shortage_and_a_surplus_evens_the_stock()
    {
        await using var shop = await TestHost.StartAsync();
        var (_, ids, _) = await ReceiveAsync(shop);
        var inventories = shop.Get<InventoryService>();

        var lines = (await inventories.GetAsync((await inventories.CreateAsync(null, null)).Id)).Lines;
        // Every line gets a count keyed by line id: oil 7 against 10 held is a shortage of 3, and
        // filter 6 against 4 is a surplus of 2.
        await inventories.SaveCountsAsync(lines[0].InventoryId, lines.ToDictionary(l => l.Id, l => (long?)(l.ProductId == ids[Oil] ? 7_000 : 6_000)));
        // Stock changes only when the inventory is posted.
        await inventories.PostAsync(lines[0].InventoryId);

        Assert.Equal(7_000, (await StockOf(shop, ids[Oil])).Stock);
        var filter = await StockOf(shop, ids[Filter]);
        // 6 × 300 ₽ = 1 800 ₽.
        Assert.Equal((6_000, 180_000), (filter.Stock, filter.StockValue));   // излишек — по последней себестоимости
    }

    [Fact]
    public async Task A_work_package_adds_its_works_and_parts_to_an_order()
    {
        await using var shop = await TestHost.StartAsync();
        var (_, ids, _) = await ReceiveAsync(shop);
        var client = await shop.AddAsync(new Client { Name = "Иванов Иван", Type = ClientType.Person });
        var work = await shop.AddAsync(new Work { Name = "Замена масла", Price = 150_000 });
        var orders = shop.Get<WorkOrderService>();

        // The package holds one work and 4 oil; each item names either a work or a product, with
        // the other left null.
        var package = await shop.Get<WorkPackageService>().SaveAsync(0, "ТО-1", null,
            [new PackageItemData(work, null, 1_000), new PackageItemData(null, ids[Oil], 4_000)]);
        // Expanding turns the package into order lines, which are saved as a new order and then
        // read back.
        var (works, parts) = await orders.ExpandPackageAsync(package.Id);
        var order = await orders.GetAsync((await orders.SaveAsync(Order(shop, client, works, parts))).Id);

        Assert.Equal(("Замена масла", 150_000L), (Assert.Single(order.Works).Name, order.Works[0].Price));
        // All 4 pieces are secured, because 10 are free.
        Assert.Equal((ids[Oil], 4_000L, 4_000L), (Assert.Single(order.Parts).ProductId, order.Parts[0].Quantity, order.Parts[0].Secured));
    }

    [Fact]
    public async Task Parts_reserved_by_an_open_order_are_not_offered_to_another()
    {
        await using var shop = await TestHost.StartAsync();
        var (_, ids, _) = await ReceiveAsync(shop);
        var client = await shop.AddAsync(new Client { Name = "Иванов Иван", Type = ClientType.Person });
        var orders = shop.Get<WorkOrderService>();

        // The first open order reserves 8 of the 10 oil pieces.
        await orders.SaveAsync(Order(shop, client, [], [new PartLineData(0, ids[Oil], 8_000, null, false)]));
        var second = await orders.SaveAsync(Order(shop, client, [], [new PartLineData(0, ids[Oil], 4_000, null, false)]));

        // Only the 2 still free are secured for the second order, though it asks for 4.
        Assert.Equal(2_000, Assert.Single((await orders.GetAsync(second.Id)).Parts).Secured);
        // The reserve is the sum of secured amounts, 8 + 2, not of requested ones, so nothing is
        // left free.
        Assert.Equal((10_000, 10_000, 0L), ((await StockOf(shop, ids[Oil])).Stock, (await StockOf(shop, ids[Oil])).Reserved, (await StockOf(shop, ids[Oil])).Free));
        // A write-off may not take reserved stock, not even one piece.
        var refused = await Assert.ThrowsAsync<ServiceException>(() =>
            shop.Get<WriteOffService>().CreateAsync(Now(shop), "Пролито", [new StockLineData(ids[Oil], 1_000)]));
        Assert.Contains("в резерве", refused.Message);
    }

    [Fact]
    public async Task What_orders_lack_lands_in_the_reorder_list_until_an_awaited_receipt_covers_it()
    {
        await using var shop = await TestHost.StartAsync();
        var (supplier, ids, _) = await ReceiveAsync(shop);
        var client = await shop.AddAsync(new Client { Name = "Иванов Иван", Type = ClientType.Person });
        // The order asks for 6 filters while 4 are held, so 2 are missing.
        var order = await shop.Get<WorkOrderService>().SaveAsync(Order(shop, client, [], [new PartLineData(0, ids[Filter], 6_000, null, false)]));
        var reorder = shop.Get<ReorderService>();

        var item = Assert.Single(await reorder.ListAsync());
        // The item names the order that lacks the goods.
        Assert.Equal((ids[Filter], 2_000L, $"№ {order.Id}"), (item.Product.Id, item.Suggested, item.Orders));

        // The receipt is only saved, not posted, yet as an awaited receipt for the 2 missing
        // filters it already clears the list.
        await shop.Get<ReceiptService>().SaveAsync(new ReceiptData(0, Now(shop), supplier, null, null, [new ReceiptLineData(ids[Filter], 2_000, 30_000)]));
        Assert.Empty(await reorder.ListAsync());
    }

    [Fact]
    public async Task A_receipt_is_posted_once_and_not_unposted_after_its_goods_left()
    {
        await using var shop = await TestHost.StartAsync();
        var (_, ids, receipt) = await ReceiveAsync(shop);
        var receipts = shop.Get<ReceiptService>();

        // A second post of the same receipt is refused.
        await Assert.ThrowsAsync<ServiceException>(() => receipts.PostAsync(receipt, SupplierPaymentData.Cashless));
        // Once one filter leaves by write-off, the receipt can no longer be unposted.
        await shop.Get<WriteOffService>().CreateAsync(Now(shop), "Брак", [new StockLineData(ids[Filter], 1_000)]);
        var refused = await Assert.ThrowsAsync<ServiceException>(() => receipts.UnpostAsync(receipt));
        Assert.Contains("уже списана", refused.Message);
    }

    [Fact]
    public async Task Cash_paid_to_the_supplier_below_the_total_lowers_the_cost_of_the_batches()
    {
        await using var shop = await TestHost.StartAsync();
        // The receipt is left unposted so that the cash payment below is its first post.
        var (_, ids, receipt) = await ReceiveAsync(shop, post: false);
        await using var db = await shop.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var cash = (await db.CashAccounts.FirstAsync(a => a.Type == CashAccountType.Cash)).Id;
        var receipts = shop.Get<ReceiptService>();

        // A cash payment of 5 000 ₽ against the 6 200 ₽ receipt is refused.
        await Assert.ThrowsAsync<ServiceException>(() => receipts.PostAsync(receipt, new SupplierPaymentData(SupplierPaymentMethod.Cash, cash, 500_000)));
        // The paid sum is recorded, and the 50 ₽ difference lowers the cost of the batches.
        await receipts.PostAsync(receipt, new SupplierPaymentData(SupplierPaymentMethod.Cash, cash, 615_000));   // по приходу 6 200 ₽, отдали 6 150 ₽

        Assert.Equal(615_000, await receipts.PaidAsync(receipt));
        // The values match each unit cost scaled by 6 150 / 6 200 and rounded to a kopeck before
        // multiplying. 500 ₽ gives 495,97 ₽, and × 10 that is 4 959,70 ₽. 300 ₽ gives 297,58 ₽,
        // and × 4 that is 1 190,32 ₽.
        Assert.Equal((495_970, 119_032), ((await StockOf(shop, ids[Oil])).StockValue, (await StockOf(shop, ids[Filter])).StockValue));
    }

    /// <summary>
    /// Results are in thousandths: "2,5" is 2 500, and " 1 000.25 ", with its outer spaces trimmed
    /// and a space grouping the digits, is 1 000 250. An expected value of -1 marks text that must
    /// be refused, zero included.
    /// </summary>
    [Theory]
    [InlineData("2,5", false, 2_500)]
    [InlineData(" 1 000.25 ", false, 1_000_250)]
    [InlineData("1,5", true, -1)]       // штучное — только целое
    [InlineData("0,0001", false, -1)]   // не больше трёх знаков
    [InlineData("abc", false, -1)]
    [InlineData("0", false, -1)]
    public void Quantity_typed_by_hand_is_read_in_thousandths_or_refused(string text, bool piece, long expected)
    {
        // The unit is fractional unless the case is for piece goods.
        var unit = new Unit { Name = "шт", IsFractional = !piece };
        if (expected < 0) Assert.Throws<ServiceException>(() => Qty.Parse(text, unit));
        else Assert.Equal(expected, Qty.Parse(text, unit));
    }
}
