/*
 * Signs employees in by PIN and out again, keeping per-employee counts of consecutive wrong PINs
 * in an in-memory dictionary shared across calls and locked on each access. Sign-in checks for an
 * active pause first, then loads the employee and verifies the hash. A failure raises the count,
 * and a success clears it, opens the session and writes a login audit record.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// Вход и выход. После пяти неверных PIN подряд сотрудник «засыпает» на 30 секунд;
/// попытки во время паузы не засчитываются.
/// </summary>
public sealed class AuthService(
    IDbContextFactory<AppDbContext> dbFactory,
    UserSession session,
    AuditService audit,
    IClock clock)
{
    public const int WrongInARow = 5;
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maps employee id to its wrong-PIN count and pause end; the count is reset to 0 when a pause
    /// starts.
    /// </summary>
    private readonly Dictionary<int, (int wrong, DateTime pausedUntil)> _wrong = [];

    /// <summary>true — в оболочку; false — неверный PIN.</summary>
    public async Task<bool> SignInAsync(int employeeId, string pin)
    {
        lock (_wrong)
            if (_wrong.TryGetValue(employeeId, out var state) && state.pausedUntil > clock.Now)
            {
                // Rounded up, so 12.3 seconds left is shown as 13; throwing here means attempts
                // during a pause never reach the counter.
                var wait = state.pausedUntil - clock.Now;
                throw new ServiceException(
                    $"{WrongInARow} неверных PIN подряд — подождите {Math.Ceiling(wait.TotalSeconds):0} с и попробуйте снова.");
            }

        await using var db = await dbFactory.CreateDbContextAsync();
        var e = await db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == employeeId && (x.CanLogin || x.LimitedLogin) && x.IsActive);

        // An unknown, inactive or login-disabled id fails the same way as a wrong PIN and also
        // raises the counter.
        if (e is null || !PinHasher.Verify(pin, e.PinHash))
        {
            lock (_wrong)
            {
                var n = (_wrong.TryGetValue(employeeId, out var s) ? s.wrong : 0) + 1;
                // Four failures store (4, MinValue); the fifth gives n = 5 and stores (0, now + 30
                // s).
                _wrong[employeeId] = n >= WrongInARow ? (0, clock.Now + Pause) : (n, DateTime.MinValue);
            }
            return false;
        }

        lock (_wrong)
            _wrong.Remove(employeeId);

        // Limited when only LimitedLogin permits entry.
        session.SignIn(e.Id, e.FullName, limited: !e.CanLogin);
        await audit.WriteAsync(AuditAction.Login);
        return true;
    }

    public async Task SignOutAsync()
    {
        if (!session.IsSignedIn) return;
        // Logout is audited while the session is still signed in.
        await audit.WriteAsync(AuditAction.Logout);
        session.SignOut();
    }
}
