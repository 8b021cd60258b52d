/*
 * Immutable appointment record with post, start, duration and optional client, car and employee
 * fields.
 */
namespace VelvoRix.Phone.Contracts;

using System;

public sealed record AppointmentSaveDto(
    int Id, int? Version, int PostId, DateTime Start, int DurationMinutes,
    int? ClientId, int? CarId, string? ClientName, string? Phone, string? CarText, string? Reason,
    int? EmployeeId)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer.
    /// </summary>
    public int? WorkOrderId { get; init; }
}
