namespace VelvoRix.Services.Orders;

/// <summary>
/// Full data for a parts line.
/// </summary>
public sealed record PartLineData(
    int Id,                 // 0 for new lines
    int ProductId,
    long Quantity,
    long? Price,             // null = manual-off → use current product price
    bool PriceIsManual)
{
    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<string>? Codes { get; init; }
}
