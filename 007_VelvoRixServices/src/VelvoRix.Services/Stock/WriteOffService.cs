/*
 * Records stock write-offs: lists them for a journal, loads one with its lines, products and
 * units, creates a new one and cancels an existing one. Creation validates and merges the lines,
 * then saves the header to get its Id. It then charges each product through the stock ledger by
 * FIFO and stores the returned cost on the line, all in one transaction. Cancellation reverses the
 * ledger movements for the same document identity and flags the write-off. Both changing
 * operations first check the session's reception permission.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>Списания товара.</summary>
public sealed class WriteOffService(IDbContextFactory<AppDbContext> dbFactory, UserSession session)
{
    /// <summary>Списания за период — журнал.</summary>
    public async Task<List<DocumentListItem>> ListAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Both bounds are inclusive, and newest comes first, with Id breaking ties within the same
        // date. Line count and cost total are computed in the query, so lines are never loaded.
        var rows = await db.WriteOffs.AsNoTracking()
            .Where(w => w.Date >= from && w.Date <= to)
            .OrderByDescending(w => w.Date).ThenByDescending(w => w.Id)
            .Select(w => new { w.Id, w.Date, w.Reason, w.IsCanceled, Lines = w.Lines.Count, Total = w.Lines.Sum(l => l.Cost) })
            .ToListAsync();
        return rows.Select(w => new DocumentListItem(
            w.Id, w.Date, $"Списание № {w.Id}", $"{w.Reason} · позиций: {w.Lines}",
            w.Total, w.IsCanceled, true)).ToList();
    }

    /// <summary>Полная карточка для просмотра.</summary>
    public async Task<WriteOff> GetAsync(int id)
    {
        // The card is read without tracking, so edits to the returned entity are not saved. A
        // missing Id becomes a ServiceException instead of null.
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.WriteOffs.AsNoTracking()
            .Include(w => w.Lines).ThenInclude(l => l.Product).ThenInclude(p => p!.Unit)
            .FirstOrDefaultAsync(w => w.Id == id)
               ?? throw new ServiceException("Списание не найдено.");
    }

    public async Task<WriteOff> CreateAsync(DateTime date, string reason, IReadOnlyList<StockLineData> lines)
    {
        // Permission, reason and line checks all run before any context or transaction is opened.
        session.DemandReception("списывать товар");
        if (string.IsNullOrWhiteSpace(reason))
            throw new ServiceException("Укажите причину списания.");
        var merged = Merge(lines);

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var writeOff = db.WriteOffs.Add(new WriteOff { Date = date, Reason = reason.Trim() }).Entity;
        // This first save assigns the write-off Id, which the StockDocument below needs in order
        // to tag ledger movements.
        await db.SaveChangesAsync();

        var document = new StockDocument(StockDocumentType.WriteOff, writeOff.Id,
            writeOff.Title, session.EmployeeId);
        // Merged lines give one FIFO consumption per product, so the same product is never charged
        // twice in one document.
        foreach (var line in merged)
        {
            // Себестоимость — по FIFO.
            var cost = await StockLedger.ConsumeFifoAsync(
                db, document, date, line.ProductId, line.Quantity, StockMovementType.WriteOff);
            writeOff.Lines.Add(new WriteOffLine
            {
                ProductId = line.ProductId,
                Quantity = line.Quantity,
                Cost = cost
            });
        }
        // Commit happens only after every line has been consumed, so a failed consumption leaves
        // nothing committed.
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return writeOff;
    }

    public async Task CancelAsync(int id)
    {
        session.DemandReception("списывать товар");
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        // FindAsync returns a tracked entity, so setting IsCanceled is saved by the
        // SaveChangesAsync below.
        var writeOff = await db.WriteOffs.FindAsync(id)
                       ?? throw new ServiceException("Списание не найдено.");
        if (writeOff.IsCanceled)
            throw new ServiceException("Списание уже отменено.");

        var document = new StockDocument(StockDocumentType.WriteOff, writeOff.Id,
            writeOff.Title, session.EmployeeId);
        // The document is rebuilt with the same type and Id used at creation, with the original
        // date, so the reversal can find the matching outgoing movements.
        await StockLedger.ReverseOutgoingAsync(db, document, writeOff.Date);
        writeOff.IsCanceled = true;
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    // ----- помощники -------------------------------------------------------

    /// <summary>Схлопывает одинаковые товары — по одной строке на товар.</summary>
    internal static List<StockLineData> Merge(IReadOnlyList<StockLineData> lines)
    {
        // Validation covers every input line before grouping, so one bad line rejects the whole
        // list.
        if (lines.Count == 0)
            throw new ServiceException("Добавьте хотя бы одну позицию.");
        if (lines.Any(l => l.Quantity <= 0))
            throw new ServiceException("Количество в каждой строке должно быть больше нуля.");
        // Quantities of repeated products are summed, in order of first appearance: (5, 2), (7,
        // 1), (5, 3) becomes (5, 5), (7, 1).
        return lines.GroupBy(l => l.ProductId)
            .Select(g => new StockLineData(g.Key, g.Sum(l => l.Quantity)))
            .ToList();
    }
}

/// <summary>Партия прихода с остатком — для возврата по оригиналу.</summary>
public sealed record ReturnableBatch(int BatchId, Product Product, DateTime Date, string Source,
    long Price, long QuantityLeft);
