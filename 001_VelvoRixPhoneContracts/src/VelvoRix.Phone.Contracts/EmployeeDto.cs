namespace VelvoRix.Phone.Contracts;

// Сотрудник на смене: Id + ФИО + должность.
public sealed record EmployeeDto(int Id, string Name, string Position);
