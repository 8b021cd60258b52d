/*
 * Declares immutable records holding an appointment's data and a summary of its linked work order.
 */
using System.Collections.Generic;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

public sealed record AppointmentData(int Id, int PostId, DateTime Start, int DurationMinutes, int? ClientId, int? CarId,
    string ClientName, string Phone, string CarText, string Reason, int? EmployeeId = null, int? WorkOrderId = null)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set only through an object
    /// initializer and is otherwise null.
    /// </summary>
    public int? Version { get; init; }
}

public sealed record AppointmentOrderInfo(int OrderId, WorkOrderStatus Status, IReadOnlyList<string> Works,
    IReadOnlyList<string> Parts, long Total, long Due);
