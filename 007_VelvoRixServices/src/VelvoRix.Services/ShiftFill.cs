namespace VelvoRix.Services;

/// <summary>Как заполнить график смен сотрудника за промежуток.</summary>
public enum ShiftFill
{
    /// <summary>По рабочим дням сервиса.</summary>
    ServiceDays,
    /// <summary>Циклом «N через M».</summary>
    Cycle,
    /// <summary>Снять смены.</summary>
    Remove,
}
