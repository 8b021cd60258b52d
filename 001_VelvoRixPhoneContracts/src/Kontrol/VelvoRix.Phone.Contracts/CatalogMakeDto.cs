namespace VelvoRix.Phone.Contracts;

/// <summary>
/// One registered car brand and its models — the master data feed for the
/// reception form's brand/model picker.
/// </summary>
public sealed record CatalogMakeDto(string Make, IReadOnlyList<string> Models);
