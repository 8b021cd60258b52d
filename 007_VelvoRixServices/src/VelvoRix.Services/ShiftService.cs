using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// График смен — какие дни сотрудник работает. Месяц показывается таблицей: сотрудники по строкам,
/// дни по столбцам; ячейки правятся по одной или заполняются промежутком.
///
/// Графики, порядок которых узнаётся (по дням сервиса или циклом «N через M»), программа
/// продлевает вперёд сама.
/// </summary>
public sealed class ShiftService(
    IDbContextFactory<AppDbContext> dbFactory, WorkingHoursService workingHours, AuditService audit,
    IClock clock, SettingsService settings, GrantService grants)
{
    /// <summary>Заполнить за раз можно не больше года.</summary>
    private const int MaxDays = 366;

    /// <summary>На сколько месяцев вперёд продлевается график.</summary>
    public const int MonthsAhead = 2;

    /// <summary>Цикл считается найденным, когда он совпал хотя бы в 90% дней: одна подменённая смена
    /// не должна разрывать порядок.</summary>
    private const double PatternMatch = 0.9;

    /// <summary>Порядок строк в таблице смен — id сотрудников через запятую.</summary>
    private const string OrderSetting = "Shifts.Order";

    /// <summary>До какого месяца продлено, по сотрудникам — как JSON «{"12":"2026‑07"}».</summary>
    private const string ExtendedSetting = "Shifts.Extended";

    /// <summary>С какого дня график можно менять: прошедшие месяцы закрыты — по ним уже начислена
    /// зарплата.</summary>
    public DateTime EditableFrom => RuDates.MonthStart(clock.Now);

    private void CheckEditable(DateTime day)
    {
        if (day.Date < EditableFrom)
            throw new ServiceException(
                $"График прошедших месяцев менять нельзя — по нему уже начислена зарплата. " +
                $"Изменить можно с {EditableFrom:dd.MM.yyyy}.");
    }

    public async Task<ShiftMonth> MonthAsync(DateTime month)
    {
        var from = new DateTime(month.Year, month.Month, 1);
        var to = from.AddMonths(1);

        await using var db = await dbFactory.CreateDbContextAsync();

        var employees = await db.Employees.AsNoTracking().Include(e => e.Position)
            .Where(e => e.IsActive).ToListAsync();
        var onShift = await db.WorkShifts.AsNoTracking()
            .Where(s => s.Date >= from && s.Date < to)
            .Select(s => new { s.EmployeeId, s.Date }).ToListAsync();

        return new ShiftMonth(from, await InOrderAsync(employees),
            onShift.Select(s => (s.EmployeeId, s.Date)).ToHashSet());
    }

    /// <summary>Сотрудники в сохранённом порядке строк; кого в нём нет — по должности, в конце.</summary>
    private async Task<List<Employee>> InOrderAsync(List<Employee> employees)
    {
        var saved = await settings.GetAsync(OrderSetting);
        var order = ParseOrder(saved);
        return StaffOrder.ByPosition(employees)
            .OrderBy(e => order.TryGetValue(e.Id, out var i) ? i : int.MaxValue)
            .ToList();
    }

    /// <summary>Последний порядок перетаскивания. Сотрудник, которого нет в списке, встаёт за теми, кого
    /// расставили, отсортированными по должности.</summary>
    private static Dictionary<int, int> ParseOrder(string text)
    {
        var order = new Dictionary<int, int>();
        foreach (var piece in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(piece, out var id)) order.TryAdd(id, order.Count);
        return order;
    }

    public Task SaveOrderAsync(IEnumerable<int> employeeIds) =>
        settings.SetAsync(OrderSetting, string.Join(',', employeeIds.Distinct()));

    public Task ResetOrderAsync() => settings.SetAsync(OrderSetting, "");

    /// <summary>
    /// Продлевает графики на <see cref="MonthsAhead"/> месяцев вперёд тем сотрудникам, чей порядок
    /// узнаётся в их последнем месяце. Возвращает число продлённых графиков; прошлое не трогает.
    /// </summary>
    public async Task<int> ExtendAheadAsync()
    {
        var from = EditableFrom;
        var to = from.AddMonths(MonthsAhead);
        var extended = ParseExtended(await settings.GetAsync(ExtendedSetting));
        var hours = await workingHours.GetAsync();

        await using var db = await dbFactory.CreateDbContextAsync();
        var users = await db.WorkShifts.AsNoTracking()
            .Where(s => s.Employee.IsActive)
            .GroupBy(s => s.EmployeeId)
            .Select(g => new { EmployeeId = g.Key, Last = g.Max(x => x.Date) })
            .ToListAsync();

        var changed = 0;
        foreach (var user in users)
        {
            var through = RuDates.MonthStart(user.Last);
            if (extended.TryGetValue(user.EmployeeId, out var set) && set > through) through = set;
            if (through >= to || through < from.AddMonths(-1)) continue;

            var windowTo = RuDates.MonthStart(user.Last).AddMonths(1).AddDays(-1);
            var history = (await db.WorkShifts.AsNoTracking()
                .Where(s => s.EmployeeId == user.EmployeeId && s.Date >= windowTo.AddDays(-55) && s.Date <= windowTo)
                .Select(s => s.Date).ToListAsync()).ToHashSet();

            var rule = Detect(history, windowTo, hours);
            if (rule == null) continue;

            var first = through.AddMonths(1);
            if (first < from) first = from;
            var last = to.AddMonths(1).AddDays(-1);

            var already = (await db.WorkShifts
                .Where(s => s.EmployeeId == user.EmployeeId && s.Date >= first && s.Date <= last)
                .Select(s => s.Date).ToListAsync()).ToHashSet();
            for (var day = first; day <= last; day = day.AddDays(1))
                if (rule(day) && !already.Contains(day))
                    db.WorkShifts.Add(new WorkShift { EmployeeId = user.EmployeeId, Date = day });
            await db.SaveChangesAsync();

            extended[user.EmployeeId] = to;
            changed++;
            var name = await db.Employees.Where(e => e.Id == user.EmployeeId).Select(e => e.FullName).FirstAsync();
            await audit.WriteAsync(AuditAction.Update,
                $"{first:dd.MM.yyyy}–{last:dd.MM.yyyy}: продлён программой по прежнему порядку",
                "График смен", user.EmployeeId, name);
        }

        if (changed > 0)
            await settings.SetAsync(ExtendedSetting, JsonSerializer.Serialize(
                extended.ToDictionary(p => p.Key.ToString(), p => p.Value.ToString("yyyy-MM"))));
        return changed;
    }

    private static Dictionary<int, DateTime> ParseExtended(string json)
    {
        var result = new Dictionary<int, DateTime>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            foreach (var (id, month) in JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [])
                if (int.TryParse(id, out var employee)
                    && DateTime.TryParseExact(month, "yyyy-MM",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var value))
                    result[employee] = value;
        }
        catch (JsonException) { }
        return result;
    }

    /// <summary>
    /// Узнаёт порядок смен от первой смены до <paramref name="to"/>: по дням сервиса или циклом
    /// «N через M». Если лучший вариант совпал меньше чем в <see cref="PatternMatch"/> дней — null.
    /// </summary>
    internal static Func<DateTime, bool>? Detect(HashSet<DateTime> shifts, DateTime to, WorkingHours hours)
    {
        if (shifts.Count == 0) return null;
        var since = shifts.Min();
        if ((to - since).Days + 1 < 14) return null;
        var window = new List<DateTime>();
        for (var day = since; day <= to; day = day.AddDays(1)) window.Add(day);

        var candidates = new List<Func<DateTime, bool>>
        {
            // по дням сервиса — первым: при равном совпадении берётся первый по списку.
            day => hours.For(day).IsWorking,
        };
        for (var on = 1; on <= 7; on++)
            for (var off = 0; off <= 7; off++)
            {
                var cycle = on + off;
                if (off == 0 && on > 1) continue;
                for (var phase = 0; phase < cycle; phase++)
                {
                    var on1 = on; var cycle1 = cycle; var phase1 = phase;
                    candidates.Add(day => Mod(DayNumber(day) - phase1, cycle1) < on1);
                }
            }

        Func<DateTime, bool>? best = null;
        var bestMatch = -1;
        foreach (var candidate in candidates)
        {
            var match = window.Count(d => candidate(d) == shifts.Contains(d));
            if (match <= bestMatch) continue;
            bestMatch = match;
            best = candidate;
        }
        return bestMatch >= window.Count * PatternMatch ? best : null;
    }

    private static int DayNumber(DateTime day) => (day.Date - new DateTime(2000, 1, 1)).Days;

    private static int Mod(int value, int by) => (value % by + by) % by;

    /// <summary>
    /// Кто работает в этот день, по должностям. Пуст, когда на день никто не поставлен.
    /// </summary>
    public async Task<List<Employee>> OnShiftAsync(DateTime day)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var date = day.Date;
        return StaffOrder.ByPosition(await db.Employees.AsNoTracking().Include(e => e.Position)
            .Where(e => e.IsActive
                && db.WorkShifts.Any(s => s.EmployeeId == e.Id && s.Date == date)).ToListAsync()).ToList();
    }

    /// <summary>Первый из тех, кто в этот день на смене и может входить в программу.</summary>
    public async Task<int?> MasterOnShiftAsync(DateTime day) =>
        (await OnShiftAsync(day)).FirstOrDefault(e => e.CanLogin)?.Id;

    /// <summary>
    /// Когда напомнить сотруднику сдать дела: за два часа до закрытия сегодня — только если он
    /// сегодня на смене, а в следующий рабочий день сервиса нет.
    /// </summary>
    public async Task<DateTime?> HandOverReminderAsync(int employeeId, DateTime now)
    {
        var today = now.Date;
        var dayHours = await workingHours.GetAsync();

        var next = today.AddDays(1);
        for (var probe = 0; probe < 14 && !dayHours.For(next).IsWorking; probe++) next = next.AddDays(1);

        await using var db = await dbFactory.CreateDbContextAsync();
        var onShift = await db.WorkShifts.AsNoTracking()
            .Where(e => e.EmployeeId == employeeId && (e.Date == today || e.Date == next))
            .Select(e => e.Date).ToListAsync();
        if (!onShift.Contains(today) || onShift.Contains(next)) return null;

        var day = dayHours.For(today);
        var close = day.IsWorking ? day.Close : dayHours.Widest().Close;
        return today + close - TimeSpan.FromHours(2);
    }

    public async Task SetAsync(int employeeId, DateTime day, bool works)
    {
        var date = day.Date;
        CheckEditable(date);
        await grants.DemandAsync(Grant.Schedule, "менять график смен");

        await using var db = await dbFactory.CreateDbContextAsync();
        var employee = await FindEmployeeAsync(db, employeeId);
        var shift = await db.WorkShifts.FirstOrDefaultAsync(s => s.EmployeeId == employeeId && s.Date == date);
        if (works == (shift != null)) return;

        if (works) db.WorkShifts.Add(new WorkShift { EmployeeId = employeeId, Date = date });
        else db.WorkShifts.Remove(shift!);
        await db.SaveChangesAsync();

        await audit.WriteAsync(AuditAction.Update, $"{date:dd.MM.yyyy} — {(works ? "рабочий день" : "выходной")}",
            "График смен", employeeId, employee.FullName);
    }

    /// <summary>
    /// Заполняет сотруднику промежуток: по рабочим дням сервиса или циклом «N через M». Старые смены в
    /// промежутке снимаются — иначе заполнение вторым способом наслаивается на первое.
    /// </summary>
    public async Task FillAsync(int employeeId, DateTime from, DateTime to, ShiftFill fill,
        int workDays = 2, int offDays = 2)
    {
        var first = from.Date;
        var last = to.Date;
        if (last < first) throw new ServiceException("Конец периода раньше начала.");
        await grants.DemandAsync(Grant.Schedule, "менять график смен");

        if ((last - first).Days + 1 > MaxDays)
            throw new ServiceException("Заполнять можно не больше года за раз.");
        if (fill == ShiftFill.Cycle && (workDays is < 1 or > 14 || offDays is < 0 or > 14))
            throw new ServiceException("Цикл — от 1 до 14 рабочих дней и до 14 выходных.");
        CheckEditable(first);

        await using var db = await dbFactory.CreateDbContextAsync();
        var employee = await FindEmployeeAsync(db, employeeId);
        var dayHours = await workingHours.GetAsync();

        var old = await db.WorkShifts.Where(s => s.EmployeeId == employeeId && s.Date >= first && s.Date <= last).ToListAsync();
        db.WorkShifts.RemoveRange(old);
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            var works = fill switch
            {
                ShiftFill.ServiceDays => dayHours.For(day).IsWorking,
                ShiftFill.Cycle => (day - first).Days % (workDays + offDays) < workDays,
                _ => false,
            };
            if (works) db.WorkShifts.Add(new WorkShift { EmployeeId = employeeId, Date = day });
        }
        await db.SaveChangesAsync();

        var how = fill switch { ShiftFill.ServiceDays => "по рабочим дням сервиса", ShiftFill.Cycle =>
            $"{workDays} через {offDays}", _ => "очищен" };
        await audit.WriteAsync(AuditAction.Update, $"{first:dd.MM.yyyy}–{last:dd.MM.yyyy}: {how}",
            "График смен", employeeId, employee.FullName);
    }

    private static async Task<Employee> FindEmployeeAsync(AppDbContext db, int employeeId)
    {
        var employee = await db.Employees.FindAsync(employeeId);
        if (employee is null || !employee.IsActive) throw new ServiceException("Сотрудник не найден или уже не работает.");
        return employee;
    }
}
