/*
 * Injectable sources for the current time, the current employee id and a write-refusal message.
 */
namespace VelvoRix.Data;

public interface IClock
{
   DateTime Now { get; }
}

public interface ICurrentUser
{
   int? EmployeeId { get; }
}

public interface IWriteGuard
{
   string? Refusal { get; }
}
