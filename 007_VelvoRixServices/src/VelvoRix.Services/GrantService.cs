using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Свой список прав поверх должности. Проверка стоит в начале каждого
/// действия, где право нужно. Если своего права нет, допуск подтверждает PIN
/// сотрудника, у которого оно есть.
/// </summary>
public sealed class GrantService(
    IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock, AuditService audit)
{
    /// <summary>Все права по порядку.</summary>
    public static readonly IReadOnlyList<Grant> All = Enum.GetValues<Grant>();

    /// <summary>Подтверждённый допуск держится какое-то время: операции ведут подряд,
    /// и каждую вести на подтверждение было бы непроизводительно.</summary>
    internal static readonly TimeSpan Holds = TimeSpan.FromHours(1);

    private readonly object _lock = new();
    private readonly Dictionary<Grant, DateTime> _confirmed = [];
    private int? _confirmedFor;
    private int _wrong;
    private DateTime _pausedTill;

    /// <summary>
    /// Свои права сверх должности — и без того отобранные: лишний запрет
    /// не должен заодно отобрать у сотрудника то, что ему положено.
    /// </summary>
    public static Grant Of(Employee employee)
        => (employee.Position?.Grants ?? default) | employee.GrantsAdded
            & ~employee.GrantsRemoved;

    public static string Caption(Grant grant) => AuditFormatter.EnumCaption(grant);

    /// <summary>У кого сейчас есть право. Их имена видят рядом
    /// с запросом PIN — чтобы знали, у кого его спросить.</summary>
    public async Task<List<Employee>> HoldersAsync(Grant grant)
    {
        await using AppDbContext db = await dbFactory.CreateDbContextAsync();
        List<Employee> all = await db.Employees.AsNoTracking().Include(e => e.Position)
            .Where(e => e.IsActive).ToListAsync();
        // Of is applied only after loading, so every active employee is read from the database.
        return all.Where(e => Of(e).HasFlag(grant)).ToList();
    }

    /// <param name="what">Что делается, по-русски, от лица пользователя:
    /// «провести приход», «удалить позицию шаблона».</param>
    public async Task DemandAsync(Grant grant, string what)
    {
        // The holders are loaded again on every call, so a grant given or taken away in the
        // database takes effect on the next check.
        List<Employee> holders = await HoldersAsync(grant);
        // Своё право пускает без окна. Если права нет ни у кого,
        // спрашивать PIN не у кого — тоже пускаем.
        if (holders.Count == 0 || session.EmployeeId is { } me && holders.Any(h => h.Id == me))
        {
            return;
        }

        lock (_lock)
        {
            // A confirmation counts only for the employee it was given to. Each grant keeps its
            // own expiry time.
            if (_confirmedFor == session.EmployeeId && _confirmed.TryGetValue(grant, out DateTime till)
                && till > clock.Now)
            {
                return;
            }
        }

        // The holder names are sorted by the current culture, so the list keeps the same order
        // from one call to the next.
        throw new PermissionRequiredException(grant, $"Чтобы {what}, нужен допуск «{Caption(grant)}». "
            + $"Его подтверждает PIN сотрудника, у которого он есть: "
            + $"{string.Join(", ", holders.Select(h => h.FullName).Order(StringComparer.CurrentCulture))}.");
    }

    public async Task ConfirmAsync(Grant grant, string pin)
    {
        lock (_lock)
        {
            if (_pausedTill > clock.Now)
            {
                throw new ServiceException("Три раза подряд неверный PIN — подождите минуту и попробуйте снова.");
            }
        }

        List<Employee> holders = await HoldersAsync(grant);
        // A blank PIN counts as a wrong attempt without being checked against any hash. Otherwise
        // the PIN is trimmed, and the first holder whose hash matches is taken.
        Employee? match = string.IsNullOrWhiteSpace(pin) ? null
            : holders.FirstOrDefault(h => PinHasher.Verify(pin.Trim(), h.PinHash));

        lock (_lock)
        {
            if (match is null)
            {
                // Без перечня тех, кому это право есть: он и нужен вору.
                if (++_wrong >= 3)
                {
                    // Пауза не когда-нибудь, а от последней ошибки: три
                    // попытки подряд — минута покоя после них, а не очередь
                    // попыток, которые сработают одна за другой.
                    DateTime till = clock.Now.AddMinutes(1);
                    _wrong = 0;
                    _pausedTill = till;
                }

                throw new ServiceException("Это не PIN сотрудника с допуском «" + Caption(grant) + "».");
            }

            _wrong = 0;
            // When the session belongs to a different employee, earlier confirmations are dropped
            // so that none of them carries over to the new user.
            if (_confirmedFor != session.EmployeeId)
            {
                _confirmed.Clear();
            }

            _confirmedFor = session.EmployeeId;
            // Confirmed at 10:00, the grant holds until 11:00.
            _confirmed[grant] = clock.Now + Holds;
        }

        // Кем подкреплён допуск, — строкой самого действия не написать:
        // в нём до подтверждения тот ещё не втянули.
        await audit.WriteAsync(AuditAction.Permit, "Допуск «" + Caption(grant) + "» подтвердил(а) "
            + match.FullName + (session.EmployeeName is { } name && match.Id != session.EmployeeId ? " для " + name : null));
    }
}

/// <summary>Этот компьютер — для аренды фоновых работ.</summary>
public sealed class ThisPc
{
    /// <summary>
    /// Without a code, it is derived from the name.
    /// </summary>
    public ThisPc(string name, string? code = null) { Name = name; Code = code ?? VelvoRix.Licensing.PcCode.Of(name); }
    public string Name { get; }
    public string Code { get; }
}

/// <summary>
/// Аренда фоновой работы: одна строка настроек с именем компьютера и временем
/// окончания. Кому она принадлежит и когда кончается, видно по ней.
/// </summary>
public sealed class LeaseService(
    IDbContextFactory<AppDbContext> dbFactory, ThisPc pc, IClock clock)
{
    public const string SupplierTracking = "SupplierTracking";

    /// <summary>Берёт аренду на period, если она свободна, истекла или уже своя.
    ///
    /// Запись условная — по прежнему значению строки, так что из двух
    /// компьютеров, взявшихся одновременно, аренду получит один.</summary>
    public async Task<bool> TryTakeAsync(string job, TimeSpan period)
    {
        string key = "Lease." + job;
        DateTime now = clock.Now;
        // The value is the computer name, a bar, then the end time in the sortable "s" format.
        string mine = pc.Name + "|" + (now + period).ToString("s", System.Globalization.CultureInfo.InvariantCulture);
        await using AppDbContext db = await dbFactory.CreateDbContextAsync();
        var row = await db.Settings.AsNoTracking().Where(s => s.Key == key)
            .Select(s => new { s.Value }).FirstOrDefaultAsync();
        if (row is null)
        {
            db.Settings.Add(new AppSetting { Key = key, Value = mine });
            // A failed insert is treated as a lost race, not as an error.
            try { await db.SaveChangesAsync(); return true; }
            catch (DbUpdateException) { return false; }
        }

        (string Holder, DateTime Till)? held = Holder(row.Value);
        // An unreadable value counts as free. Our own lease is renewed even before it runs out.
        if (held is not null && held.Value.Holder != pc.Name && held.Value.Till > now)
        {
            return false;
        }

        // This update succeeds only if the value has not changed since it was read. Zero rows
        // means another computer has rewritten the lease in the meantime.
        int won = await db.Settings.Where(s => s.Key == key && s.Value == row.Value)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Value, mine));
        return won == 1;
    }

    /// <summary>
    /// A name that contains '|' splits into more than two parts, so the value is then read as free.
    /// </summary>
    private static (string Holder, DateTime Till)? Holder(string? value)
    {
        string[] parts = value?.Split('|') ?? [];
        return parts.Length == 2 && DateTime.TryParseExact(parts[1], "s",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime till)
            ? (parts[0], till) : null;
    }
}
