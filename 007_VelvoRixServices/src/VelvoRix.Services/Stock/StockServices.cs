/*
 * Immutable stock item record; version, marking kind and GTIN are optional and set only through
 * object initializers.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Stock;

/// <summary>Складская позиция.</summary>
public sealed record ProductData(
    int Id, string Article, string? Brand, string Name, int UnitId,
    string? GroupName, long? ManualPrice, string? Comment)
{
    public int? Version { get; init; }
    public MarkingKind? Marking { get; init; }
    public string? Gtin { get; init; }
}
