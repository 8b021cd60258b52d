namespace VelvoRix.Services.Fleet;

/// <summary>What came of a fleet's car file.</summary>
public sealed record FleetCarImport(int Added, int AlreadyThere, IReadOnlyList<string> Problems);

/// <summary>One car as it stood on the sheet — exactly what the fleet wrote.</summary>
internal sealed record FleetCarRow(
    int Row, string? Plate, string? Make, string? Model, string? MakeModel, int? Year,
    string? YearText, string? Vin, string? Color, string? Comment)
{
    /// the row the mistake is found in — «Строка 12 (А123ВС77)» — the way
    /// every other file's problems read.
    public string Where => $"Строка {Row}" + ((Plate ?? Vin) is { } mark ? $" ({mark})" : "");
}
