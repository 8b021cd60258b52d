namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Family car on the account — offered in the client's cars picker at the
/// call screen and on the client form. `Plate` and `Vin` are optional.
/// </summary>
public sealed record CarDto(
    int Id,
    string Name,
    int? Year,
    string? Plate,
    string? Vin);
