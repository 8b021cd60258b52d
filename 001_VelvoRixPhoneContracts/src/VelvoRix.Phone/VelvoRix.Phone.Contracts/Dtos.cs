using System;

namespace VelvoRix.Phone.Contracts;

/// <summary>Запись на пост: время, длительность, клиент, автомобиль, мастер.</summary>
public sealed record AppointmentDto(int Id, DateTime Start, int DurationMinutes, string Post, string? Client, string? Phone, string? Car, string? Plate, string? Reason, string? Employee, int? ClientId = null, int? WorkOrderId = null, int PostId = 0, int? EmployeeId = null, int? CarId = null, int Version = 0, bool Editable = false);
