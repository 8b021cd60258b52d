/*
 * Writes audit entries stamped with the clock time and the session's employee, and reads them back
 * for two screens: one work order's history and a log over a date range. Each method opens its own
 * short-lived context from the factory. Reads skip query filters, project to plain rows, then
 * shape the text in memory: a missing employee becomes "Система", and technical lines are cut from
 * details by Clean.
 */
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>Запись в журнал действий и его чтение — запись несёт автора по сессии.</summary>
public sealed class AuditService(IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock)
{
    /// <summary>Пишет запись журнала.</summary>
    public async Task WriteAsync(AuditAction action, string? details = null,
        string? entityType = null, int? entityId = null, string? entityTitle = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        db.AuditLog.Add(new AuditLogEntry
        {
            Timestamp = clock.Now,
            EmployeeId = session.EmployeeId,
            Action = action,
            EntityType = entityType ?? "",
            EntityId = entityId,
            EntityTitle = entityTitle,
            Details = details,
            WorkOrderId = entityType == AuditFormatter.EntityCaption(typeof(WorkOrder)) ? entityId : null,
        });
        await db.SaveChangesAsync();
    }

    /// <summary>Записи по наряду — для карточки заказа.</summary>
    public async Task<List<OrderHistoryRow>> OrderHistoryAsync(int workOrderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Sorting by Id after Timestamp keeps entries written within the same instant in a stable,
        // newest-first order.
        var records = await db.AuditLog.AsNoTracking().IgnoreQueryFilters()
            .Where(e => e.WorkOrderId == workOrderId)
            .OrderByDescending(e => e.Timestamp).ThenByDescending(e => e.Id)
            .Select(e => new { e.Timestamp, Employee = e.Employee != null ? e.Employee.FullName : null,
                e.Action, e.EntityType, e.EntityTitle, e.Details })
            .ToListAsync();
        var order = AuditFormatter.EntityCaption(typeof(WorkOrder));
        var suffix = $" (наряд № {workOrderId})";
        return records.Select(r =>
        {
            // Strips the order suffix from the title. For order 42, "Работа: замена масла (наряд №
            // 42)" with type "Работа" becomes "Работа: замена масла", which already starts with
            // the type and is kept as is; a bare "замена масла" becomes "Работа: замена масла"; an
            // empty title leaves just "Работа".
            var part = r.EntityTitle?.Replace(suffix, "");
            string object_;
            if (r.EntityType == order || r.EntityType is null) object_ = "Наряд";
            else if (string.IsNullOrEmpty(part)) object_ = r.EntityType;
            else if (part.StartsWith(r.EntityType, StringComparison.CurrentCultureIgnoreCase)) object_ = part;
            else object_ = $"{r.EntityType}: {part}";
            return new OrderHistoryRow(r.Timestamp, r.Employee ?? "Система", r.Action, object_, Clean(r.Details));
        }).ToList();
    }

    /// <summary>Записи за период, новейшие сверху, с поиском по тексту.</summary>
    public async Task<List<AuditRow>> QueryAsync(DateTime from, DateTime to, string? search,
        IReadOnlyCollection<AuditAction>? actions = null, int limit = 5000)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.AuditLog.AsNoTracking().IgnoreQueryFilters()
            .Where(e => e.Timestamp >= from && e.Timestamp <= to);
        // A null or empty action set means no filter on action.
        if (actions is { Count: > 0 })
        {
            // Copied to a list so EF can translate Contains into an IN condition.
            var kinds = actions.ToList();
            query = query.Where(e => kinds.Contains(e.Action));
        }
        // The limit is applied before the text search, so the search only covers the newest rows
        // of the period, 5000 by default.
        var rows = await query
            .OrderByDescending(e => e.Timestamp).ThenByDescending(e => e.Id)
            .Take(limit)
            .Select(e => new { e.Timestamp, Employee = e.Employee != null ? e.Employee.FullName : null,
                e.Action, e.EntityType, e.EntityTitle, e.Details })
            .ToListAsync();
        var all = rows.Select(r => new AuditRow(
            r.Timestamp, r.Employee ?? "Система", ActionCaption(r.Action),
            r.EntityType, r.EntityTitle, Clean(r.Details))).ToList();
        // The search runs over the translated action caption and the cleaned details, that is,
        // over the text the user sees.
        return TypedSearch.Filter(all, search, (r, s) => Contains(r.Employee, s) || Contains(r.Action, s)
            || Contains(r.EntityType, s) || Contains(r.EntityTitle, s) || Contains(r.Details, s));
    }

    /// <summary>Название действия по-русски.</summary>
    public static string ActionCaption(AuditAction action) => action switch
    {
        AuditAction.Create => "Создание",
        AuditAction.Update => "Изменение",
        AuditAction.Delete => "Удаление",
        AuditAction.Restore => "Восстановление",
        AuditAction.Login => "Вход",
        AuditAction.Logout => "Выход",
        AuditAction.Backup => "Резервная копия",
        AuditAction.RestoreBackup => "Восстановление из копии",
        AuditAction.Reopen => "Переоткрытие",
        AuditAction.Cleanup => "Очистка базы",
        _ => action.ToString(),
    };

    // В строках изменений течёт внутреннее: номера ключей связей и порядок
    // сортировки. Администратору это ни к чему — такие строки срезаются целиком.
    private static readonly Regex TechnicalLine = new(@"^(?:[A-Z][A-Za-z]*Id|SortOrder): ", RegexOptions.Multiline);

    private static string? Clean(string? details)
    {
        // With the Multiline option, ^ matches at every line start, so one match anywhere decides
        // whether any work is needed. For example, "ClientId: 5\nName: X" becomes "Name: X", and
        // details made only of such lines become null.
        if (details is null || !TechnicalLine.IsMatch(details)) return details;
        var kept = details.Split('\n').Where(line => !TechnicalLine.IsMatch(line)).ToList();
        return kept.Count == 0 ? null : string.Join('\n', kept).TrimEnd();
    }

    /// <summary>
    /// Null text never matches; the comparison ignores case under the current culture.
    /// </summary>
    private static bool Contains(string? text, string s) => text != null && text.Contains(s, StringComparison.CurrentCultureIgnoreCase);
}
