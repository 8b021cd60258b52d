namespace VelvoRix.Services;

/// <summary>
/// Строка журнала действий для вывода на экран, без ключей и без идентификаторов,
/// которые на экран не идут.
/// </summary>
public sealed record AuditRow(
    DateTime Timestamp,
    string Employee,
    string Action,
    string EntityType,
    string? EntityTitle,
    string? Details);
