namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Add-a-car body. Make is required; model, year, plate and vin are
/// optional and omitted from the wire when not set. `Transfer` is always
/// sent.
/// </summary>
public sealed record CarSaveDto(
    string Make,
    string? Model,
    int? Year,
    string? Plate,
    string? Vin,
    bool Transfer);
