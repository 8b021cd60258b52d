/*
 * Two immutable records describe the lines of an order: work lines and part lines. Constructor
 * parameters hold text and amounts, and init-only properties add identifiers and further details,
 * set through object initializers.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record WorkLineDto(
    string Name,
    string Quantity,
    long Price,
    long Sum,
    string Executors)
{
    public int Id { get; init; }

    public int? WorkId { get; init; }

    public long Units { get; init; }

    public long? NormHours { get; init; }

    public long? HourRate { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a line built without it has no executor ids rather than null.
    /// </summary>
    public IReadOnlyList<int> ExecutorIds { get; init; } = [];

    public bool ComplexExecutors { get; init; }
}

public sealed record PartLineDto(
    string Article,
    string Brand,
    string Name,
    string Quantity,
    long? Price,
    long Sum,
    bool Missing)
{
    public int Id { get; init; }

    public int ProductId { get; init; }

    public long Units { get; init; }

    /// <summary>
    /// Unit and Stock have no initializer, so they stay null unless an object initializer sets
    /// them.
    /// </summary>
    public string Unit { get; init; }

    public bool Fractional { get; init; }

    public bool PriceIsManual { get; init; }

    public string Stock { get; init; }
}
