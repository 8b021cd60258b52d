/*
 * Manages stock-count documents. Creating one records the book quantity for every product in a
 * group, or in all products when no group is given. Reading a draft refreshes those book figures,
 * and counted quantities are saved line by line. Posting turns each difference between the counted
 * and book quantity into a stock movement, then trims reservations. Each call opens its own
 * context from the factory, so calls share no tracked state. Once a document is posted, saving
 * counts, posting again and deleting are all refused.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>Инвентаризация остатков: снимок фактических количеств и приведение по ним остатка проведением.</summary>
public sealed class InventoryService(IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock)
{
    /// <summary>Список инвентаризаций за период с числом посчитанных позиций.</summary>
    public async Task<List<DocumentListItem>> ListAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Line totals and counted totals are computed in the query, so lines are never loaded. For
        // example, 10 lines of which 7 have an actual quantity give 7 counted out of 10.
        var rows = await db.Inventories.AsNoTracking()
            .Where(i => i.Date >= from && i.Date <= to)
            .OrderByDescending(i => i.Date).ThenByDescending(i => i.Id)
            .Select(i => new
            {
                i.Id, i.Date, i.IsPosted,
                Group = i.ProductGroup == null ? null : i.ProductGroup.Name,
                Lines = i.Lines.Count,
                Counted = i.Lines.Count(l => l.ActualQuantity != null),
            })
            .ToListAsync();
        // The text is built after ToListAsync, so the interpolation runs in memory rather than in
        // SQL.
        return rows.Select(i =>
            new DocumentListItem(i.Id, i.Date, $"Инвентаризация № {i.Id}",
                $"{i.Group ?? "все товары"} · посчитано {i.Counted} из {i.Lines}" +
                (i.IsPosted ? " · проведена" : " · черновик"), 0, false, i.IsPosted))
            .ToList();
    }

    /// <summary>Создаёт инвентаризацию: снимает учётный остаток по выбранной группе — или всем товарам (пустые строки).</summary>
    public async Task<Inventory> CreateAsync(int? productGroupId, string? comment)
    {
        session.DemandReception("проводить инвентаризацию");
        await using var db = await dbFactory.CreateDbContextAsync();

        // A null group id matches every product.
        var products = await db.Products
            .Where(p => productGroupId == null || p.ProductGroupId == productGroupId)
            .Select(p => p.Id).ToListAsync();
        // Refusing here means no document can exist without lines.
        if (products.Count == 0) throw new ServiceException("В этой группе нет товаров.");
        // A product with no stock entry gets a book quantity of 0 through GetValueOrDefault.
        var stock = await StockLedger.StockAsync(db, products);

        // The date is today without a time, so a ListAsync range ending at midnight of that day
        // still includes it.
        var inventory = db.Inventories.Add(new Inventory
        {
            Date = clock.Now.Date,
            ProductGroupId = productGroupId,
            Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            Lines = products.Select(id => new InventoryLine
            {
                ProductId = id,
                BookQuantity = stock.GetValueOrDefault(id),
            }).ToList(),
        }).Entity;
        await db.SaveChangesAsync();
        return inventory;
    }

    /// <summary>Одна инвентаризация со строками. В черновике остатки освежаются.</summary>
    public async Task<Inventory> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var inventory = await db.Inventories.AsSplitQuery()
            .Include(i => i.ProductGroup).Include(i => i.Lines).ThenInclude(l => l.Product).ThenInclude(p => p.Unit)
            .FirstOrDefaultAsync(i => i.Id == id)
            ?? throw new ServiceException("Инвентаризация не найдена.");

        // Until posting, the book quantity follows the ledger. Viewing a draft therefore writes to
        // the database.
        if (!inventory.IsPosted)
        {
            var stock = await StockLedger.StockAsync(db, inventory.Lines.Select(l => l.ProductId));
            foreach (var line in inventory.Lines)
                line.BookQuantity = stock.GetValueOrDefault(line.ProductId);
            await db.SaveChangesAsync();
        }
        // Sorting happens in memory by product name under the current culture, ignoring case.
        inventory.Lines = inventory.Lines.OrderBy(l => l.Product.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        return inventory;
    }

    /// <summary>Сохраняет введённые фактические количества. <c>null</c> сбрасывает строку в «не посчитано».</summary>
    public async Task SaveCountsAsync(int id, IReadOnlyDictionary<int, long?> actualByLineId)
    {
        session.DemandReception("проводить инвентаризацию");
        await using var db = await dbFactory.CreateDbContextAsync();
        var inventory = await db.Inventories.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id)
            ?? throw new ServiceException("Инвентаризация не найдена.");
        if (inventory.IsPosted) throw new ServiceException("Инвентаризация уже проведена.");

        // Lines whose ids are missing from the dictionary keep their value, and keys that match no
        // line are ignored.
        foreach (var line in inventory.Lines)
            if (actualByLineId.TryGetValue(line.Id, out var actual))
            {
                // The pattern is false for null, so null passes and clears the count. A throw here
                // leaves earlier lines in the loop unsaved.
                if (actual is < 0) throw new ServiceException("Фактическое количество не может быть отрицательным.");
                line.ActualQuantity = actual;
            }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Проводит инвентаризацию: посчитанные позиции приводятся к фактическому остатку. Недостача
    /// списывается по FIFO, излишек оприходуется партией по последней себестоимости и последней
    /// розничной цене товара. Непосчитанные строки не затрагиваются.
    /// </summary>
    public async Task PostAsync(int id)
    {
        session.DemandReception("проводить инвентаризацию");
        await using var db = await dbFactory.CreateDbContextAsync();
        // The transaction covers the movements, the posted flag and the reservation trimming
        // together.
        await using var transaction = await db.BeginWorkAsync();

        var inventory = await db.Inventories.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id)
            ?? throw new ServiceException("Инвентаризация не найдена.");
        if (inventory.IsPosted) throw new ServiceException("Инвентаризация уже проведена.");

        var counted = inventory.Lines.Where(l => l.ActualQuantity != null).ToList();
        if (counted.Count == 0) throw new ServiceException("Не введено ни одного фактического количества.");

        var productIds = counted.Select(l => l.ProductId).ToList();
        // Stock is recomputed at posting rather than taken from the stored book quantity, so
        // movements made since the last view are included.
        var stock = await StockLedger.StockAsync(db, productIds);
        // A product with no purchase history gets 0 from GetValueOrDefault for both the cost and
        // the price.
        var lastCosts = await StockLedger.LastPurchasePricesAsync(db, productIds, byInvoice: false);
        var lastPrices = await StockLedger.LastPurchasePricesAsync(db, productIds, byInvoice: true);

        var date = clock.Now;
        var document = new StockDocument(StockDocumentType.Inventory, inventory.Id, inventory.Title, session.EmployeeId);

        foreach (var line in counted)
        {
            var book = stock.GetValueOrDefault(line.ProductId);
            // With an actual of 8 and a book of 10, the delta is -2 and 2 units are consumed FIFO.
            // An actual of 12 gives a surplus batch of 2, and a delta of 0 writes nothing.
            long delta = line.ActualQuantity!.Value - book;
            if (delta > 0)
                StockLedger.AddBatch(db, document, date, line.ProductId, delta,
                    lastCosts.GetValueOrDefault(line.ProductId), supplierId: null, type: StockMovementType.InventorySurplus,
                    invoicePrice: lastPrices.GetValueOrDefault(line.ProductId));
            else if (delta < 0)
                await StockLedger.ConsumeFifoAsync(db, document, date, line.ProductId, -delta, StockMovementType.InventoryShortage);

            // Stores the book figure that the difference was computed from, so the posted document
            // matches its movements.
            line.BookQuantity = book;
        }

        inventory.IsPosted = true;
        // The movements are saved before the counted products' reservations are trimmed. The
        // trimming's changes are saved by the next call.
        await db.SaveChangesAsync();
        await Reservations.TrimToStockAsync(db, productIds);
        await db.SaveChangesAsync();
        // If any step before this throws, the transaction is never committed.
        await transaction.CommitAsync();
    }

    /// <summary>Удаляет черновик инвентаризации.</summary>
    public async Task DeleteAsync(int id)
    {
        session.DemandReception("проводить инвентаризацию");
        await using var db = await dbFactory.CreateDbContextAsync();
        // FindAsync looks up by key and does not load lines.
        var inventory = await db.Inventories.FindAsync(id) ?? throw new ServiceException("Инвентаризация не найдена.");
        if (inventory.IsPosted) throw new ServiceException("Проведённую инвентаризацию удалить нельзя.");
        db.Inventories.Remove(inventory);
        await db.SaveChangesAsync();
    }
}
