namespace VelvoRix.Services.Maintenance;

/// <summary>One maintenance operation with its intervals.</summary>
/// <param name="Id">Database id of the maintenance item.</param>
/// <param name="Name">The operation's name.</param>
public sealed record MaintenanceItemData(
    int Id,
    string Name,
    int? IntervalKm,
    int? IntervalMonths,
    string? Keywords,
    bool IsActive = true);
