using VelvoRix.Data.Entities;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Формирование записи, переданное командой «В запись» — календарь заполняет форму
/// «Новая запись» клиентом, машиной и текстом будущего визита.
/// </summary>
public sealed record AppointmentPrefill(
    Client Client,
    Car Car,
    string? Reason,
    int? WorkOrderId,
    int? EmployeeId,
    string? Phone = null);

/// <summary>Вариант сотрудника для фильтра календаря: конкретный id или «все».</summary>
public sealed record EmployeeChoice(int? Id, string Caption);
