/*
 * Extension methods that order staff by position name, then by full name, ignoring case under the
 * current culture.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

public static class StaffOrder
{
    /// <summary>
    /// False sorts before true, so items with a position come first; items with no employee also
    /// sort last.
    /// </summary>
    public static IOrderedEnumerable<T> ByPosition<T>(this IEnumerable<T> items,
            Func<T, Employee?> employee) =>
        items.OrderBy(i => employee(i)?.Position == null)
             .ThenBy(i => employee(i)?.Position?.Name ?? "", StringComparer.CurrentCultureIgnoreCase)
             .ThenBy(i => employee(i)?.FullName ?? "", StringComparer.CurrentCultureIgnoreCase);

    public static IOrderedEnumerable<Employee> ByPosition(this IEnumerable<Employee> employees) =>
        employees.ByPosition(e => e);
}
