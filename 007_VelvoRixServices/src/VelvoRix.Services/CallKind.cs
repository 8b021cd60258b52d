using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>Какие звонки показывает журнал (<see cref="CallLogService.ListAsync"/>).</summary>
public enum CallKind
{
    /// <summary>
    /// Any value the switch in ListAsync does not name falls through to showing every call.
    /// </summary>
    [Caption("Все")] All,
    [Caption("Входящие")] Incoming,
    [Caption("Исходящие")] Outgoing,
    [Caption("Пропущенные")] Missed,
}
