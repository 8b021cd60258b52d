/*
 * Immutable record pairing a name and car with a read-only list of text lines.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record CallerCardDto(
    string Name,
    string Car,
    IReadOnlyList<string> Lines);
