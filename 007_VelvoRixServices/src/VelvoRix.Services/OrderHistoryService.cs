using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Строка истории заказа: время, сотрудник, действие, объект и подробности.
/// </summary>
public sealed record OrderHistoryRow(DateTime Timestamp, string Employee, AuditAction Action, string What, string Details)
{
    /// <summary>Подпись действия — для таблицы журнала.</summary>
    public string ActionCaption => global::VelvoRix.Services.AuditService.ActionCaption(Action);
};
