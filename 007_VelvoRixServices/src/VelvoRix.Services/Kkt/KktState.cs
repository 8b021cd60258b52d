namespace VelvoRix.Services.Kkt;

/// <summary>
/// Состояние кассы для живого статуса в топбаре: смена открыта/закрыта и её номер, дата окончания срока ФН и ошибка ОФД.
/// </summary>
public sealed record KktState(bool ShiftOpen, bool ShiftExpired, int? Session, DateTime? FnEnds, string OfdError)
{
    /// <summary>
    /// Короткий текст для плашки: предупреждение о смене, открытой больше 24 часов, иначе номер открытой смены либо «закрыта»;
    /// к нему добавляются срок ФН и ошибка ОФД, если они есть.
    /// </summary>
    public string Text => (ShiftExpired ? "Смена открыта больше 24 часов — закройте её"
                            : ShiftOpen ? $"Смена № {Session} открыта" : "Смена закрыта")
                          + (FnEnds is { } d ? $" · ФН до {d:dd.MM.yyyy}" : "")
                          + (string.IsNullOrWhiteSpace(OfdError) ? "" : " · ОФД: " + OfdError);
}
