using System.Linq.Expressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>Колонка таблицы отчёта.</summary>
public sealed record ReportColumn(string Header, ReportColumnKind Kind = ReportColumnKind.Text)
{
    /// <summary>Колонка содержит число — её выравнивают по правому краю.</summary>
    public bool IsNumeric => Kind is ReportColumnKind.Number or ReportColumnKind.Decimal
        or ReportColumnKind.Money or ReportColumnKind.Percent or ReportColumnKind.Time;
}

/// <summary>Строка таблицы: как в Excel, так и готовым текстом для экрана и печати.</summary>
public sealed class ReportRow
{
    internal ReportRow(object?[] values, string?[] cells, ReportRowStyle style, int? workOrderId)
    {
        Values = values;
        Cells = cells;
        Style = style;
        WorkOrderId = workOrderId;
    }

    /// <summary>Значения ячеек. <see langword="null"/> — пустая ячейка.</summary>
    public object?[] Values { get; }

    /// <summary>Значения ячеек готовым текстом.</summary>
    public string?[] Cells { get; }

    /// <summary>Оформление строки.</summary>
    public ReportRowStyle Style { get; }

    /// <summary>Строка не обычная — печатается полужирным.</summary>
    public bool IsBold => Style != ReportRowStyle.Normal;

    /// <summary>Это разрыв между секциями.</summary>
    public bool IsBlank { get; internal init; }

    /// <summary>Обычная строка-наряд — по ней открывают карточку.</summary>
    public int? WorkOrderId { get; }
}

/// <summary>
/// Построитель отчётов раздела «Аналитика». Собирает из таблиц БД готовые отчёты — для показа
/// на экране и для выгрузки в Excel. Один источник — поэтому выгрузка не расходится с тем,
/// что видно на экране.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Ranks clients by revenue from posted orders in the period.
    /// </summary>
    public async Task<ReportTable> TopClientsAsync(DateTime from, DateTime to)
    {
        var (periodFrom, periodTo) = Range(from, to);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, periodFrom, periodTo, false);

        // Доля клиента считается от оборота всех проведённых нарядов за период.
        var total = orders.Sum(o => o.Total);
        // Clients seen in the period limit the history query. With no orders the list is empty,
        // and so are the history and the rows.
        var ids = orders.Select(o => o.ClientId).Distinct().ToList();

        // The filters are bypassed, so deleted orders are excluded by hand. History spans all
        // time, not just the period. ClosedAt!.Value relies on every closed order having a closing
        // date.
        var history = (await db.WorkOrders.AsNoTracking().IgnoreQueryFilters()
                .Where(o => !o.IsDeleted && o.Status == WorkOrderStatus.Closed && ids.Contains(o.ClientId))
                .Select(o => new { o.ClientId, o.ClosedAt })
                .ToListAsync())
            .ToLookup(o => o.ClientId, o => o.ClosedAt!.Value);

        // Цифры считаются в памяти — по уже загруженным нарядам.
        var rows = orders
            .GroupBy(o => o.ClientId)
            .Select(g => (Client: g.First().Client, Count: g.Count(), Revenue: g.Sum(o => o.Total),
                          First: g.Min(o => o.ClosedAt)!.Value, Last: g.Max(o => o.ClosedAt)!.Value,
                          AllCount: history[g.Key].Count(),
                          AllDays: (long?)PeriodService.ComingIn(history[g.Key].OrderBy(d => d).ToList())))
            .OrderByDescending(r => r.Revenue)
            .ThenByDescending(r => r.Count)
            .ToList();

        // Values passed to Add and AddTotals are positional and must follow this column order,
        // eleven in all.
        var report = new ReportTable("Топ клиентов", Period(from, to),
        [
            new("Место", ReportColumnKind.Number),
            new("Клиент"),
            new("Телефон"),
            new("Нарядов за период", ReportColumnKind.Number),
            new("Выручка, ₽", ReportColumnKind.Money),
            new("Средний чек, ₽", ReportColumnKind.Money),
            new("Доля", ReportColumnKind.Percent),
            new("Первый визит", ReportColumnKind.Date),
            new("Последний визит", ReportColumnKind.Date),
            new("Нарядов всего", ReportColumnKind.Number),
            new("Приезжает раз в, дн.", ReportColumnKind.Number)
        ]);

        var place = 0;
        // Places run from 1 in sorted order: by revenue, then by order count on ties.
        foreach (var r in rows)
            report.Add(++place, r.Client?.Name, r.Client?.Phone, r.Count, r.Revenue, r.Revenue / r.Count,
                Share(r.Revenue, total), r.First, r.Last, r.AllCount, r.AllDays);

        // Sum(3) adds up the "orders in period" column. The average and the 100% share stay empty
        // when there are no orders or the turnover is zero.
        report.AddTotals(null, $"Итого: {rows.Count} клиентов", null,
            report.Sum(3), total, orders.Count == 0 ? null : total / orders.Count,
            total == 0 ? null : 100m, null, null, null, null);
        report.Notes.Add("Учтены проведённые наряды — по дате проведения. Визиты, «нарядов всего» и «приезжает раз в» — "
                         + "по всей истории проведённых нарядов клиента (средний промежуток между днями визитов).");
        return report;
    }
}
