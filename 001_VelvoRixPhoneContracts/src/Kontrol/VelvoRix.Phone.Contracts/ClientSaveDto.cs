namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Client card form body. Phone and name are required, the rest are
/// optional.
/// </summary>
public sealed record ClientSaveDto(
    string Phone,
    string Name,
    string? Email,
    string? Category,
    string? Notes);
