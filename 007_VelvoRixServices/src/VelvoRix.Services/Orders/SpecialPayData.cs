namespace VelvoRix.Services.Orders;

/// <summary>
/// Situative special pay accrual: either a percent OR a fixed amount (kopeks)
/// plus a reason. The cashier / admin overrides `EmployeeGrade.SpecialPayPercent`
/// for a specific repair.
/// </summary>
public sealed record SpecialPayData(
    decimal? Percent,         // mutually exclusive with Amount
    long? Amount,
    string Reason)
{
    /// <summary>
    /// Outside the positional parameters, so deconstruction skips these; set them with an object
    /// initializer.
    /// </summary>
    public string? SetBy { get; init; }
    public DateTime? SetAt { get; init; }
}
