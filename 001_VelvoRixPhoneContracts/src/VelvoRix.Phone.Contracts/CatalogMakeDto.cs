/*
 * Record pairing a make Name with a read-only list of Models.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record CatalogMakeDto(string Name, IReadOnlyList<string> Models);
