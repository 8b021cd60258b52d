using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Kkt;

/// <summary>
/// Коды маркировки позиции наряда в хранимом виде: по одному в строке (<c>WorkOrderPart.MarkingCodes</c>) —
/// по одному на каждую отсканированную штуку.
/// </summary>
public static class PartCodes
{
    /// <summary>Коды строки; у позиции без кодов — пусто.</summary>
    public static IReadOnlyList<string> Of(WorkOrderPart part) => Split(part.MarkingCodes);

    /// <summary>Коды из хранимой строки; пустые строки пропускаются.</summary>
    public static IReadOnlyList<string> Split(string? stored)
        => string.IsNullOrEmpty(stored)
            ? Array.Empty<string>()
            : stored.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Строка для сохранения; нет кодов — <c>null</c>, не пустая строка.</summary>
    public static string? Join(IReadOnlyCollection<string> codes)
        => codes.Count == 0 ? null : string.Join('\n', codes);

    /// <summary>
    /// Проверка кодов строки наряда на сохранении: количество — целые штуки, кодов не больше штук, каждый код разбирается,
    /// все от одного товара и без дублей. <paramref name="seen"/> тот же, что у всех штук наряда. Возвращает коды в
    /// нормализованном виде.
    /// </summary>
    public static List<string> Check(Product product, long quantity, IReadOnlyList<string> codes, ISet<string> seen)
    {
        var pieces = quantity / 1000m;
        if (pieces != Math.Floor(pieces))
            throw new ServiceException($"«{product.Name}» — маркированный товар: количество — целыми штуками.");
        if (codes.Count > pieces)
            throw new ServiceException($"«{product.Name}»: отсканировано кодов {codes.Count}, а штук {pieces:0}. " +
                                       "Сбросьте коды строки и отсканируйте заново.");
        var gtin = product.Gtin is { Length: > 0 } g ? g : null;
        var taken = new List<string>();
        foreach (var raw in codes)
        {
            var code = MarkingCodes.Parse(raw) ?? throw new ServiceException(
                $"«{product.Name}»: это не код маркировки штуки — отсканируйте DataMatrix на самом товаре.");
            gtin ??= code.Gtin;
            if (gtin != code.Gtin)
                throw new ServiceException($"Код {code.Gtin} не от «{product.Name}» (у него GTIN {gtin}).");
            if (!seen.Add(MarkingCodes.Key(code))) throw new ServiceException(
                $"Код одной и той же штуки «{product.Name}» отсканирован дважды.");
            taken.Add(code.Raw);
        }
        return taken;
    }

    /// <summary>GTIN строки по её первому коду; <c>null</c>, если кодов нет или первый не разбирается.</summary>
    public static string? GtinOf(IReadOnlyList<string> codes)
        => codes.Count > 0 ? MarkingCodes.Parse(codes[0])?.Gtin : null;

    /// <summary>
    /// Отказ, если какой-то из кодов уже в другом, не удалённом наряде. Сравнение по GTIN и серийному номеру, не по
    /// сырой строке.
    /// </summary>
    public static async Task DemandNotElsewhereAsync(AppDbContext db, int orderId, Product product,
        IEnumerable<string> codes)
    {
        foreach (var raw in codes)
        {
            var code = MarkingCodes.Parse(raw);
            if (code is not null && await OrderOfAsync(db, orderId, code) is { } other)
                throw new ServiceException(
                    $"Эта штука «{product.Name}» уже в наряде № {other} — отсканируйте другую.");
        }
    }

    /// <summary>Номер другого наряда, где этот код уже записан как код позиции, — без учёта удалённых.</summary>
    public static async Task<int?> OrderOfAsync(AppDbContext db, int orderId, MarkingCode code)
    {
        // Запрос отбирает строки по вхождению GTIN и серийного номера, точное совпадение ключа проверяется в памяти
        // по разобранным кодам.
        var needle = $"01{code.Gtin}21{code.Serial}";
        var key = MarkingCodes.Key(code);
        var rows = await db.WorkOrderParts.AsNoTracking()
            .Where(p => p.WorkOrderId != orderId && !p.WorkOrder!.IsDeleted
                                                 && p.MarkingCodes != null && p.MarkingCodes.Contains(needle))
            .Select(p => new { p.WorkOrderId, p.MarkingCodes })
            .ToListAsync();
        return rows
            .FirstOrDefault(o => Split(o.MarkingCodes)
                .Any(c => MarkingCodes.Parse(c) is { } parsed && MarkingCodes.Key(parsed) == key))
            ?.WorkOrderId;
    }
}
