namespace VelvoRix.Services.Orders;

/// <summary>
/// Full data for a labor line: one Work + its full executor list + price.
/// </summary>
public sealed record WorkLineData(
    int Id,                  // 0 for new (not yet saved) line
    int? WorkId,             // null for workshop/free-form lines
    string Name,
    long CatalogPrice,       // base from WorkCatalog at the time of work selection
    long Price,              // final rendered price (with markup, discount, rounding step)
    long Quantity,
    IReadOnlyList<ExecutorData> Executors,
    long? NormHours = null,
    long? HourRate = null);
