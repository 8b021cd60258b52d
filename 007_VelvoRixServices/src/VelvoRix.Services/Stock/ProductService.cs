/*
 * Reads and edits the product catalogue together with each product's stock state. Every public
 * method opens its own short-lived context from the factory. Search, GTIN lookup and StockOfAsync
 * all pass their product rows to ItemsAsync, which adds quantities, cost, reservations, prices and
 * open work-order demand, then sorts by name. SaveAsync and DeleteAsync check the session's
 * permission first and write in a single SaveChangesAsync.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>Товары.</summary>
public sealed class ProductService(IDbContextFactory<AppDbContext> dbFactory, UserSession session)
{
    /// <summary>
    /// Caps one typed search; rows are taken newest-first, so older matches beyond 500 are dropped
    /// before the name sort.
    /// </summary>
    private const int SearchLimit = 500;

    /// <summary>Поиск по строке; складские остатки — в каждом товаре.</summary>
    public Task<List<ProductStockItem>> SearchAsync(
        string? text, int? groupId = null, bool onlyInStock = false)
        => TypedSearch.FirstFoundAsync(text,
            typed => SearchTypedAsync(typed, groupId, onlyInStock));

    private async Task<List<ProductStockItem>> SearchTypedAsync(
        string? text, int? groupId, bool onlyInStock)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var query = db.Products.AsNoTracking()
            .Include(p => p.Unit)
            .Include(p => p.ProductGroup)
            .AsQueryable();

        var key = SearchNormalizer.Key(text);
        // An empty key skips the text filter, so only the group and stock filters apply; otherwise
        // the key is matched anywhere inside SearchText.
        if (key.Length > 0)
            query = query.Where(p => EF.Functions.Like(p.SearchText, $"%{key}%"));

        if (groupId is { } id)
            query = query.Where(p => p.ProductGroupId == id);

        // In stock means at least one batch with quantity left; reservations are not subtracted
        // here.
        if (onlyInStock)
            query = query.Where(p => db.Batches.Any(b => b.ProductId == p.Id && b.QuantityLeft > 0));

        // Products never edited fall back to their creation time, so new and recently changed
        // items win the 500 slots.
        var products = await query
            .OrderByDescending(p => p.UpdatedAt ?? p.CreatedAt)
            .Take(SearchLimit)
            .ToListAsync();

        // ItemsAsync re-sorts by name, so recency only decides which rows are kept.
        return await ItemsAsync(db, products);
    }

    /// <summary>Товары по штрих-коду (GTIN) с обязательной маркировкой. Может быть несколько строк.</summary>
    public async Task<List<ProductStockItem>> ByGtinAsync(string gtin)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Gtin is compared exactly, and SaveAsync stores 14-digit padded values, so a 13-digit
        // code will not match. Only Piece marking qualifies.
        var products = await db.Products.AsNoTracking()
            .Include(p => p.Unit)
            .Include(p => p.ProductGroup)
            .Where(p => p.Gtin == gtin && p.Marking == MarkingKind.Piece)
            .ToListAsync();
        return await ItemsAsync(db, products);
    }

    /// <summary>Складское состояние набора товаров одним запросом.</summary>
    public async Task<List<ProductStockItem>> StockOfAsync(IReadOnlyCollection<int> productIds)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Unknown ids are just absent from the result, and an empty collection gives an empty
        // list.
        var products = await db.Products.AsNoTracking()
            .Include(p => p.Unit)
            .Include(p => p.ProductGroup)
            .Where(p => productIds.Contains(p.Id))
            .ToListAsync();
        return await ItemsAsync(db, products);
    }

    private static async Task<List<ProductStockItem>> ItemsAsync(
        AppDbContext db, List<Product> products)
    {
        var ids = products.Select(p => p.Id).ToList();

        // Остаток и себестоимость считаются по партиям; из БД только партии с остатком.
        var byProduct = await db.Batches.Where(b => ids.Contains(b.ProductId) && b.QuantityLeft > 0)
            .Select(b => new { b.ProductId, b.QuantityLeft, b.PurchasePrice })
            .ToListAsync();

        // Reservations are summed over all batches of a product; products with none get 0 below.
        var reserved = await db.PartReservations.Where(r => ids.Contains(r.Batch.ProductId))
            .GroupBy(r => r.Batch.ProductId)
            .Select(g => new { g.Key, Quantity = g.Sum(r => r.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity);

        // Example: batches with 3 and 2 left give Quantity 5 and Cost CostOf(3, p1) + CostOf(2,
        // p2).
        var totals = byProduct.GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => (
                Quantity: g.Sum(s => s.QuantityLeft),
                Cost: g.Sum(s => StockLedger.CostOf(s.QuantityLeft, s.PurchasePrice))));

        // Called with false and true. The first result is the purchase price that feeds the
        // markup; the second is passed on as the last invoice value.
        var lastPrices = await StockLedger.LastPurchasePricesAsync(db, ids, false);
        var lastInvoices = await StockLedger.LastPurchasePricesAsync(db, ids, true);
        // All markup rules are loaded once and reused for every product.
        var rules = await db.MarkupRules.AsNoTracking().ToListAsync();

        // Demand means lines not yet fully secured on work orders that are neither closed nor
        // deleted.
        var waiting = await db.WorkOrderParts.AsNoTracking()
            .Where(l => ids.Contains(l.ProductId)
                        && l.Secured < l.Quantity
                        && l.WorkOrder.Status != WorkOrderStatus.Closed
                        && !l.WorkOrder.IsDeleted)
            .Select(l => new { l.ProductId, l.WorkOrderId })
            .ToListAsync();
        // Counts distinct work orders, so two lines for one product in the same order count as 1.
        var waitingBy = waiting.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Select(l => l.WorkOrderId).Distinct().Count());

        var items = products.Select(p =>
        {
            // A product with no stock gets the default tuple, quantity 0 and cost 0.
            var (q, cost) = totals.GetValueOrDefault(p.Id);
            var purchase = lastPrices.TryGetValue(p.Id, out var v) ? v : (long?)null;
            // Вручную заданная цена главнее цены от последней закупки с наценкой.
            var price = p.ManualPrice
                        ?? (purchase is { } pp ? (long?)MarkupService.SalePrice(pp, rules) : null);
            return new ProductStockItem(p, q,
                reserved.GetValueOrDefault(p.Id),
                cost,
                purchase,
                price,
                lastInvoices.TryGetValue(p.Id, out var inv) ? inv : (long?)null)
                { Waiting = waitingBy.GetValueOrDefault(p.Id) };
        }).ToList();
        return items.OrderBy(i => i.Product.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<Product> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // A missing id raises ServiceException rather than returning null.
        return await db.Products.AsNoTracking()
                          .Include(p => p.Unit)
                          .Include(p => p.ProductGroup)
                          .FirstOrDefaultAsync(p => p.Id == id)
                      ?? throw new ServiceException("Товар не найден.");
    }

    public async Task<Product> SaveAsync(ProductData data)
    {
        // The permission check runs before any validation or database access.
        session.DemandReception("менять товары");

        // Article and name are required and trimmed; a blank brand becomes null.
        var article = !string.IsNullOrWhiteSpace(data.Article) ? data.Article.Trim()
            : throw new ServiceException("Укажите артикул.");
        var name = !string.IsNullOrWhiteSpace(data.Name) ? data.Name.Trim()
            : throw new ServiceException("Укажите наименование товара.");
        var brand = string.IsNullOrWhiteSpace(data.Brand) ? null : data.Brand.Trim();

        // A null ManualPrice passes; only negative values are rejected.
        if (data.ManualPrice is < 0)
            throw new ServiceException("Цена не может быть отрицательной.");

        var articleKey = SearchNormalizer.Key(article);
        var brandKey = SearchNormalizer.Key(brand);

        await using var db = await dbFactory.CreateDbContextAsync();

        if (await db.Units.FindAsync(data.UnitId) is null)
            throw new ServiceException("Выберите единицу измерения.");

        // Uniqueness is on the normalized article and brand pair, excluding the product itself.
        // The same article under another brand is allowed.
        var taken = await db.Products
            .Where(p => p.Id != data.Id && p.ArticleKey == articleKey && p.BrandKey == brandKey)
            .Select(p => p.Name).FirstOrDefaultAsync();
        if (taken is not null)
            throw new ServiceException(
                $"Товар с артикулом {article}{(brand is null ? "" : " " + brand)} уже есть: «{taken}».");

        // Id 0 means a new product; any other id must exist.
        var product = data.Id == 0
            ? db.Products.Add(new Product()).Entity
            : await db.Products.FindAsync(data.Id)
              ?? throw new ServiceException("Товар не найден.");

        // The version check is set up before any field changes, for new products too.
        db.ExpectVersion(product, data.Version);
        product.Article = article;
        product.Brand = brand;
        product.Name = name;
        product.UnitId = data.UnitId;
        product.ProductGroup = await FindOrCreateGroupAsync(db, data.GroupName);
        // FindAsync does not load the group navigation, so assigning null to it would keep the old
        // foreign key; the id is cleared explicitly.
        if (product.ProductGroup is null) product.ProductGroupId = null;
        product.ManualPrice = data.ManualPrice;
        product.Comment = string.IsNullOrWhiteSpace(data.Comment) ? null : data.Comment.Trim();
        // Marking and GTIN change only when Marking is supplied; otherwise the stored values stay.
        if (data.Marking is { } kind)
        {
            var gtin = string.IsNullOrWhiteSpace(data.Gtin) ? null : data.Gtin.Trim();
            if (gtin is not null && (gtin.Length is not (13 or 14) || !gtin.All(char.IsAsciiDigit)))
                throw new ServiceException("GTIN — 14 цифр (или 13 — тогда спереди допишется 0); можно оставить пустым — запомнится с первого кода.");
            product.Marking = kind;
            // A 13-digit code gets a leading zero, e.g. 4601234567890 becomes 04601234567890. A
            // blank GTIN is stored as null.
            product.Gtin = gtin?.PadLeft(14, '0');
        }
        product.ArticleKey = articleKey;
        product.BrandKey = brandKey;
        // SearchText holds article, brand, name and a transliterated brand, and it is what
        // SearchTypedAsync matches against.
        product.SearchText = SearchNormalizer.Combine([article, brand, name, SearchNormalizer.Transliterate(brand)]);

        await db.SaveChangesAsync();
        return product;
    }

    public async Task DeleteAsync(int id)
    {
        session.DemandReception("менять товары");

        await using var db = await dbFactory.CreateDbContextAsync();
        var product = await db.Products.FindAsync(id)
                      ?? throw new ServiceException("Товар не найден.");

        // Quantity left is summed over all of the product's batches; deletion is refused while any
        // remains.
        var inStock = await db.Batches.Where(b => b.ProductId == id).SumAsync(b => b.QuantityLeft);
        if (inStock > 0)
            throw new ServiceException($"Товар «{product.Title}» есть на складе ({Qty.Format(inStock)}). Сначала спишите его.");

        db.Products.Remove(product);
        await db.SaveChangesAsync();
    }

    /// <summary>Партии по одному товару — приходы, остатки и цены.</summary>
    public async Task<List<BatchItem>> GetBatchesAsync(int productId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Newest batches come first, and Id breaks ties between batches of the same date.
        var items = await db.Batches.AsNoTracking()
            .Where(b => b.ProductId == productId)
            .OrderByDescending(b => b.Date).ThenByDescending(b => b.Id)
            .Select(b => new
            {
                b.Date,
                Supplier = b.Supplier != null ? b.Supplier.Name : null,
                ReceiptId = b.ReceiptLine != null ? b.ReceiptLine.ReceiptId : (int?)null,
                b.PurchasePrice,
                b.InvoicePrice,
                b.QuantityIn,
                b.QuantityLeft
            })
            .ToListAsync();

        // A batch with no receipt line is shown as an inventory surplus and gets no supplier.
        var result = items.Select(r => new BatchItem(r.Date,
            r.ReceiptId is null ? "Излишек (инвентаризация)" : $"Приход № {r.ReceiptId}, {r.Supplier}",
            r.PurchasePrice, r.InvoicePrice, r.QuantityIn, r.QuantityLeft)
        {
            Document = r.ReceiptId is null ? "Излишек (инвентаризация)" : $"Приход № {r.ReceiptId}",
            Supplier = r.ReceiptId is null ? null : r.Supplier
        }).ToList();
        return result;
    }

    /// <summary>Движения по одному товару — последние 1000, новые сверху.</summary>
    public async Task<List<MovementItem>> GetMovementsAsync(int productId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Only the newest 1000 movements are returned, with Id breaking same-date ties.
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId)
            .OrderByDescending(m => m.Date).ThenByDescending(m => m.Id)
            .Take(1000)
            .ToListAsync();

        return movements.Select(m => new MovementItem(
            m.Date,
            AuditFormatter.EnumCaption(m.Type),
            m.Document,
            m.Quantity,
            m.Cost)).ToList();
    }

    private static async Task<ProductGroup?> FindOrCreateGroupAsync(AppDbContext db, string? groupName)
    {
        // A blank name means no group.
        if (string.IsNullOrWhiteSpace(groupName)) return null;
        var name = groupName.Trim();

        // All groups are loaded and compared in memory with a case-insensitive current-culture
        // match, so names differing only in case reuse the same group. A new group is only added
        // to the context and is saved together with the product.
        var existing = (await db.ProductGroups.ToListAsync())
            .FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.CurrentCultureIgnoreCase));

        return existing ?? db.ProductGroups.Add(new ProductGroup { Name = name }).Entity;
    }
}
