/*
 * Holds who is signed in, whether the sign-in is limited, and whether this is the office PC.
 * SignIn and SignOut set or clear the employee values together and then raise Changed so listeners
 * refresh. Demand and DemandReception block an action by throwing ServiceException. Callers pass
 * the action wording that completes the message.
 */
namespace VelvoRix.Services;

using VelvoRix.Data;

/// <summary>
/// Кто сейчас работает в программе.
/// </summary>
public sealed class UserSession : ICurrentUser
{
    public int? EmployeeId { get; private set; }
    public string? EmployeeName { get; private set; }

    /// <summary>Кто-то вошёл.</summary>
    public bool IsSignedIn => EmployeeId is not null;

    /// <summary>Урезанный вход.</summary>
    public bool IsLimited { get; private set; }

    public event Action? Changed;

    /// <summary>Запрещает действие при урезанном входе.</summary>
    public void Demand(string what)
    {
        if (IsLimited) throw new ServiceException($"При урезанном входе нельзя {what}.");
    }

    internal void SignIn(int employeeId, string name, bool limited = false)
    {
        EmployeeId = employeeId;
        EmployeeName = name;
        IsLimited = limited;
        // Changed fires only after every value is set, so handlers see a consistent session.
        Changed?.Invoke();
    }

    internal void SignOut()
    {
        EmployeeId = null;
        EmployeeName = null;
        // The limit is cleared as well, so the next sign-in is unrestricted unless it asks for a
        // limit.
        IsLimited = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Запрещает действие, которое делается только на основном компьютере.
    /// </summary>
    public void DemandReception(string what)
    {
        // Throws when IsOfficePc is true. SignIn and SignOut never touch this flag; it is set from
        // outside.
        if (IsOfficePc)
            throw new ServiceException($"На клиентском компьютере нельзя {what}: " +
                                       "это делается на основном компьютере (на приёмке).");
    }

    public bool IsOfficePc { get; set; }
}
