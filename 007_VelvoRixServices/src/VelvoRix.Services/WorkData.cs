/*
 * Describes one work entry as a record, with optional default executors, pairing, norm hours and a
 * price-fixing flag.
 */
using System.Collections.Generic;

namespace VelvoRix.Services;

public sealed record WorkData(
    int Id,
    string GroupName,
    string Name,
    long Price,
    bool IsActive,
    string? Note,
    IReadOnlyList<VelvoRix.Services.Orders.ExecutorData>? DefaultExecutors = null,
    bool IsPaired = false,
    long? NormHours = null,
    bool FixedPrice = false)
{
    /// <summary>
    /// Not a constructor parameter, so it can only be set through an object initializer or a with
    /// expression.
    /// </summary>
    public int? Version { get; init; }
}
