namespace VelvoRix.Services.Maintenance;

/// <summary>
/// Статус позиции регламента (<see cref="MaintenanceRow"/>). Порядок значим: всё, что меньше
/// <see cref="Ok"/>, — «пора», от самого срочного.
/// </summary>
public enum MaintenanceDue
{
    Urgent,
    Overdue,
    Soon,
    Ok,
    /// <summary>Работа уже стоит в этом наряде.</summary>
    InThisOrder,
    /// <summary>У нас не меняли — считать не от чего.</summary>
    Unknown,
}
