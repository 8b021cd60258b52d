/*
 * Loads a product spreadsheet. Rows are first gathered in memory, keyed by normalised article and
 * brand, so repeated rows merge and products already in the database are matched. Inside one
 * transaction, new products are created along with any missing units and groups, and saved. Then
 * products with a positive quantity and no stock so far get one posted inventory and a stock batch
 * each. A backup is made before anything is written. The result carries a text summary, the row
 * problems and the inventory, if one was created.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Import;

public sealed partial class TableImportService
{
    /// <summary>Загружает таблицу товаров. Товар узнаётся по артикулу и бренду: кто уже есть, не меняется.<br />
    /// Остаток ставится товарам, которых на складе ещё не было, — одной проведённой инвентаризацией, по закупочной цене (или сумме) из файла.</summary>
    public async Task<TableImportResult> ProductsAsync(TableFile file, IReadOnlyDictionary<int, ProductField> map, IProgress<string>? progress = null)
    {
        session.DemandReception("загружать товары из файла");
        // A mapping problem aborts the load before the backup and before any database work.
        if (Missing(map.Values.ToList()) is { } missing) throw new ServiceException(missing);

        var backup = await BackupAsync(progress);
        await using var ctx = await dbFactory.CreateDbContextAsync();
        // Grouping keeps the first id when several products share a key, so `ToDictionary` cannot
        // throw on duplicates.
        var known = (await ctx.Products.AsNoTracking().Select(p => new { p.Id, p.ArticleKey, p.BrandKey }).ToListAsync())
            .GroupBy(p => (p.ArticleKey, p.BrandKey)).ToDictionary(g => g.Key, g => g.First().Id);
        var pending = new Dictionary<(string, string), Pending>();
        var problems = new List<string>();
        var skipped = 0;

        foreach (var row in file.Rows)
        {
            var values = new Values<ProductField>(file, row, map);
            if (values.Empty) continue;
            var name = Clean(values.Text(ProductField.Name));
            // Long names are cut to `MaxName`, and the trailing spaces left by the cut are
            // trimmed.
            if (name != null && name.Length > MaxName) name = name[..MaxName].TrimEnd();
            var article = Clean(values.Text(ProductField.Article)) ?? Clean(values.Text(ProductField.Code));
            // A row missing either value is reported with its number and counted as skipped. When
            // both are missing, the message names only the missing name.
            if (name == null || article == null)
            { problems.Add($"Строка {row.Number}: нет {(name == null ? "наименования" : "артикула")} — не загружена"); skipped++; continue; }

            var brand = Clean(values.Text(ProductField.Brand));
            // Only a positive quantity counts; zero, negative or unreadable values give no stock.
            var units = values.Number(ProductField.Quantity) is { } q and > 0 ? q : (decimal?)null;
            // The Cost column wins when it is zero or more. Otherwise the Sum column is divided by
            // the quantity. For example, a sum of 300 with a quantity of 4 gives `Kopecks(75)`.
            long? cost = values.Number(ProductField.Cost) is { } c and >= 0 ? Kopecks(c)
                : units != null && values.Number(ProductField.Sum) is { } sum and >= 0 ? Kopecks(sum / units.Value) : null;
            long? quantity = units == null ? null : Qty.FromUnits(units.Value);
            var key = (SearchNormalizer.Key(article), SearchNormalizer.Key(brand));
            // A repeated article and brand only hands its quantity and cost to the first row's
            // entry. Its name, unit, price and comment are ignored.
            if (pending.TryGetValue(key, out var twin)) { twin.Add(quantity, cost); continue; }

            var comment = string.Join('\n', values.All(ProductField.Comment).Select(v => TableFile.Text(v.Value)));
            pending[key] = new Pending(row.Number, known.TryGetValue(key, out var id) ? id : null, article, brand, name,
                Clean(values.Text(ProductField.Unit)) ?? "шт", Clean(values.Text(ProductField.Group)),
                values.Number(ProductField.Price) is { } price and > 0 ? Kopecks(price) : null,
                comment.Length == 0 ? null : comment, quantity, cost);
        }

        await using var transaction = await ctx.BeginWorkAsync();
        // Units created below are put back into these dictionaries, so later rows with the same
        // unit or group reuse that unsaved entity instead of adding another.
        var unitByKey = (await ctx.Units.ToListAsync()).GroupBy(u => UnitKey(u.Name)).ToDictionary(g => g.Key, g => g.First());
        // Group names are compared case-insensitively under the current culture, so "Масла" and
        // "масла" map to one group.
        var groupByName = (await ctx.ProductGroups.ToListAsync()).DistinctBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(g => g.Name, StringComparer.CurrentCultureIgnoreCase);
        var products = new Dictionary<Pending, Product>();
        // Only rows without a match in the database become products. Matched products are left
        // unchanged.
        foreach (var item in pending.Values.Where(p => p.Existing == null))
        {
            var unit = unitByKey.GetValueOrDefault(UnitKey(item.Unit))
                ?? (unitByKey[UnitKey(item.Unit)] = ctx.Units.Add(new Unit { Name = item.Unit }).Entity);
            var group = item.Group == null ? null : groupByName.GetValueOrDefault(item.Group)
                ?? (groupByName[item.Group] = ctx.ProductGroups.Add(new ProductGroup { Name = item.Group }).Entity);
            products[item] = ctx.Products.Add(new Product
            {
                Article = item.Article!, Brand = item.Brand, Name = item.Name, Unit = unit, ProductGroup = group,
                ManualPrice = item.Price, Comment = item.Comment,
                ArticleKey = SearchNormalizer.Key(item.Article), BrandKey = SearchNormalizer.Key(item.Brand),
                SearchText = SearchNormalizer.Combine([item.Article, item.Brand, item.Name, SearchNormalizer.Transliterate(item.Brand)]),
            }).Entity;
        }
        progress?.Report("Сохраняю…");
        // Saving here assigns the new product ids, which the stock step reads through
        // `products[p].Id`.
        await ctx.SaveChangesAsync();

        // Остаток — только тем, у кого на складе ещё ничего нет.
        var stocked = await StockLedger.StockAsync(ctx, pending.Values.Where(p => p.Existing != null).Select(p => p.Existing!.Value));
        // New products have no `Existing` id and are looked up under 0. `Quantity > 0` is false
        // for a null quantity, so rows without stock drop out.
        var counts = pending.Values.Where(p => p.Quantity > 0 && !stocked.ContainsKey(p.Existing ?? 0))
            .Select(p => (Item: p, ProductId: p.Existing ?? products[p].Id)).ToList();
        Inventory? inventory = null;
        if (counts.Count > 0)
        {
            inventory = ctx.Inventories.Add(new Inventory
            {
                Date = clock.Now.Date, IsPosted = true, Comment = $"Остатки из таблицы «{file.FileName}»",
                Lines = counts.Select(c => new InventoryLine { ProductId = c.ProductId, ActualQuantity = c.Item.Quantity }).ToList(),
            }).Entity;
            // The inventory is saved first because `StockDocument` needs its generated id.
            await ctx.SaveChangesAsync();
            var document = new StockDocument(StockDocumentType.Inventory, inventory.Id, inventory.Title, session.EmployeeId);
            foreach (var (item, productId) in counts)
                StockLedger.AddBatch(ctx, document, clock.Now, productId, item.Quantity!.Value, item.CostPerUnit ?? 0, null,
                    StockMovementType.InventorySurplus);
            await ctx.SaveChangesAsync();
        }
        // If anything above throws, disposing the uncommitted transaction rolls back the products
        // and the stock together. The backup made earlier stays.
        await transaction.CommitAsync();

        List<string> summary = [$"Загружено товаров: {products.Count}."];
        // Every pending entry that did not create a product matched an existing one, so the
        // difference is the count left unchanged.
        if (pending.Count > products.Count) summary.Add($"Уже были в программе — не изменены: {pending.Count - products.Count}.");
        if (inventory != null) summary.Add($"Остаток поставлен товарам: {counts.Count} — {inventory.Title}.");
        if (skipped > 0) summary.Add($"Строк без наименования или артикула — пропущено: {skipped}.");
        return Result("товаров", "tovary", file, string.Join('\n', summary), problems, backup) with { Inventory = inventory };
    }
}
