using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Расхождение кассы, найденное при сдаче или приёме смены, и кто сдавал и принимал смену.
/// </summary>
public sealed record OpenDifference(CashOperation Operation, Employee? HandedOverBy, Employee? CountedBy, bool AtHandover)
{
    public long Amount => Operation.Amount;

    /// <summary>
    /// A negative amount is a shortage and a positive one is a surplus. The sign is dropped when
    /// the amount is shown.
    /// </summary>
    public bool IsShortage => Amount < 0;

    public string Text => (IsShortage ? "Недостача " : "Излишек ") +
                          Money.FormatRubShort(Math.Abs(Amount)) +
                          (AtHandover ? " при сдаче смены " : " при приёме смены ") +
                          $"{Operation.Date:dd.MM HH:mm}" +
                          (HandedOverBy != null ? " — сдача: " + HandedOverBy.FullName : "") +
                          (AtHandover ? "" : (CountedBy != null ? $", приём: {CountedBy.FullName}" : ""));
}
