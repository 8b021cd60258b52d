/*
 * One calendar day: working flag, optional hours text and that day's appointments.
 */
using System;
using System.Collections.Generic;

namespace VelvoRix.Phone.Contracts;

public sealed record DayDto(
    DateTime Date,
    bool IsWorking,
    string? Hours,
    IReadOnlyList<AppointmentDto> Appointments);
