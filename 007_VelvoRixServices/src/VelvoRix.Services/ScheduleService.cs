using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>One month: who is there, and who is on which day.</summary>
public sealed record ShiftMonth(
    DateTime Month,
    List<Employee> Employees,
    HashSet<(int EmployeeId, DateTime Day)> Shifts);
