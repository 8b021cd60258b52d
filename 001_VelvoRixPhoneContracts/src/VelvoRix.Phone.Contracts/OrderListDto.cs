/*
 * Wraps a read-only list of order summaries together with a Truncated flag.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record OrderListDto(
    IReadOnlyList<OrderListItemDto> Orders,
    bool Truncated);
