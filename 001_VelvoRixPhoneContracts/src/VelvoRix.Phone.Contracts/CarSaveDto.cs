/*
 * Immutable record where Make and Model are required and Year, Plate and Vin may be null.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record CarSaveDto(string Make, string Model, int? Year, string? Plate, string? Vin, bool Transfer);
