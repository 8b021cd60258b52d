/*
 * Holds the editable details of one employee as an immutable record, with separate sets of grants
 * to add and to remove.
 */
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// The trailing optional parameters default to null, so callers may leave them unset.
/// </summary>
public sealed record EmployeeData(int Id, string FullName, string? Phone,
    int? PositionId, bool IsActive, bool CanLogin, string? NewPin,
    bool? IsCashResponsible = null, string? ResponsiblePin = null, bool? LimitedLogin = null, long? HourPay = null)
{
    public string? Inn { get; init; }
    public DateTime? HiredOn { get; init; }
    public DateTime? LastDay { get; init; }
    public DateTime? TermsSince { get; init; }
    public Grant? GrantsAdded { get; init; }
    public Grant? GrantsRemoved { get; init; }
}
