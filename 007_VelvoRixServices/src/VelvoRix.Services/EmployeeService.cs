using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// Сотрудники. У мастера есть вход — он попадет в список входа приложения, у остальных входа не будет.
/// PIN мастера хранится только в виде хеша.
///
/// Конец работы — поле уволился: сотрудник перестает попадать в список входа и перестает считаться мастером.
/// </summary>
public sealed class EmployeeService(
    IDbContextFactory<AppDbContext> dbFactory,
    UserSession session,
    LicenseGate license,
    IClock clock,
    SalaryPeriodsService periods,
    GrantService grants)
{
    /// <summary>Все сотрудники: сначала работающие, снизу уволенные.</summary>
    public async Task<List<Employee>> GetAllAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var employees = await db.Employees
            .AsNoTracking()
            .Include(e => e.Position)
            .ToListAsync();

        // Working staff first, then dismissed. Each group is sorted by position on its own, so
        // dismissed staff never mix into the top.
        var result = new List<Employee>();
        result.AddRange(StaffOrder.ByPosition(employees.Where(e => e.IsActive)));
        result.AddRange(StaffOrder.ByPosition(employees.Where(e => !e.IsActive)));
        return result;
    }

    /// <summary>Мастера, которые могут войти в программу (только работающие) — для выбора при входе.</summary>
    public async Task<List<Employee>> GetMastersAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var masters = await db.Employees
            .AsNoTracking()
            .Include(e => e.Position)
            .Where(e => e.CanLogin && e.IsActive)
            .ToListAsync();

        return StaffOrder.ByPosition(masters).ToList();
    }

    /// <summary>Ответственный за кассу сейчас — только работающий (иначе никого).</summary>
    public async Task<Employee?> ResponsibleAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        return await db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.IsCashResponsible && e.IsActive);
    }

    /// <summary>
    /// Проверить PIN ответственного за кассу (для других сервисов, уже в их контексте БД).
    /// </summary>
    public static async Task<Employee> CheckResponsiblePinAsync(AppDbContext db, string pin)
    {
        var responsible = await db.Employees
            .FirstOrDefaultAsync(e => e.IsCashResponsible && e.IsActive)
            ?? throw new ServiceException("Ответственный за кассу не назначен: Справочники → Сотрудники → «Ответственный за кассу».");

        // A blank PIN fails before hashing. The PIN is trimmed, as SaveAsync trims it before
        // hashing.
        if (string.IsNullOrWhiteSpace(pin) || !PinHasher.Verify(pin.Trim(), responsible.PinHash))
            throw new ServiceException($"Неверный PIN ответственного за кассу ({responsible.FullName}).");

        return responsible;
    }

    /// <summary>Сотрудники, которые могут работать с программой (полный или ограниченный вход) — список входа.</summary>
    public async Task<List<Employee>> GetLoginsAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var employees = await db.Employees
            .AsNoTracking()
            .Include(e => e.Position)
            .Where(e => (e.CanLogin || e.LimitedLogin) && e.IsActive)
            .ToListAsync();

        return StaffOrder.ByPosition(employees).ToList();
    }

    /// <summary>Есть ли хоть один мастер с входом.</summary>
    public async Task<bool> AnyMasterAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        return await db.Employees.AnyAsync(e => e.CanLogin && e.IsActive);
    }

    /// <summary>
    /// Добавляет мастера с входом и PIN.
    /// </summary>
    public Task<Employee> AddMasterAsync(string fullName, string phone, string pin) =>
        SaveAsync(new EmployeeData(0, fullName, phone, null, true, true, pin, null, null, null, null));

    /// <summary>
    /// Полная форма карточки сотрудника — один метод на любую правку (есть Id — правка, нет — новый).
    /// Сокращения (<c>UpdateAsync</c>, <c>ChangePinAsync</c>) идут в него же.
    /// </summary>
    public async Task<Employee> SaveAsync(EmployeeData data)
    {
        session.Demand("менять сотрудников");
        var name = !string.IsNullOrWhiteSpace(data.FullName)
            ? data.FullName.Trim()
            : throw new ServiceException("Укажите ФИО.");

        // A blank new PIN means "keep the current PIN", not "clear it".
        var newPin = string.IsNullOrWhiteSpace(data.NewPin) ? null : data.NewPin.Trim();
        if (newPin != null && !PinHasher.IsValidFormat(newPin))
            throw new ServiceException("PIN — от 4 до 8 цифр.");

        await using var db = await dbFactory.CreateDbContextAsync();

        // Id 0 adds a new row. Its Id stays 0 until SaveChangesAsync, and later steps rely on
        // that.
        var employee = data.Id == 0
            ? db.Employees.Add(new Employee()).Entity
            : await db.Employees.Include(e => e.Position).FirstOrDefaultAsync(e => e.Id == data.Id)
                ?? throw new ServiceException("Сотрудник не найден.");

        // Прежние условия — ставка или должность; если поменялись, встанет новая строка истории условий.
        var termsBefore = data.Id == 0 ? null : SalaryTerms.Of(employee);

        // Checks use the effective full login, which a dismissed employee never has, whatever
        // CanLogin says.
        var canLogin = data.CanLogin && data.IsActive;

        // Ограниченный вход — только без полного входа.
        var limited = !data.CanLogin && (data.LimitedLogin ?? employee.LimitedLogin);

        // A PIN is only demanded when the card would allow a login, no hash is stored and none is
        // given.
        if ((canLogin || (limited && data.IsActive)) && employee.PinHash == null && newPin == null)
            throw new ServiceException("Для входа в программу задайте PIN.");

        // Нельзя лишить входа самого себя, и нельзя оставить программу без мастера с входом.
        if (data.Id != 0 && employee.CanLogin && employee.IsActive && !canLogin)
        {
            // Only an existing employee who loses an active full login gets here.
            if (data.Id == session.EmployeeId)
                throw new ServiceException("Нельзя отключить вход самому себе. Войдите под другим мастером.");

            // Fails unless someone other than this employee keeps an active full login.
            await EnsureAnotherMasterAsync(db, data.Id);
        }

        int positionId = 0;
        // A null PositionId means no position and skips the check.
        if (data.PositionId is int positionIdValue)
        {
            positionId = positionIdValue;
            if (await db.Positions.FindAsync(positionId) == null)
                throw new ServiceException("Должность не найдена.");
        }

        // Лимит сотрудников по ключу — при добавлении или возврате работающего.
        if (data.IsActive && (data.Id == 0 || !employee.IsActive) && license.StaffLimit is { } limit)
        {
            // Counts the other working staff. A new row is never stored with Id 0, so nobody is
            // excluded. With a limit of 5 and 5 others working, the save is refused.
            var active = await db.Employees.CountAsync(e => e.IsActive && e.Id != data.Id);
            if (active >= limit)
                throw new ServiceException(
                    $"По ключу программы работают не больше {limit} сотрудников (вместе с вами и механиками). " +
                    "Чтобы добавить ещё, снимите у кого-то галочку «Работает». Нужно больше компьютеров или сотрудников — напишите в поддержку.");
        }

        // Ответственный за кассу — один; его смена подтверждается PIN-ом нынешнего ответственного.
        await ApplyResponsibilityAsync(db, employee, data, newPin);

        // ИНН сотрудника — 12 цифр; пусто — «не указан».
        if (data.Inn is { } inn)
        {
            var value = inn.Trim();
            // An empty string clears the INN. Anything else needs 12 digits and a valid checksum.
            if (value.Length > 0 && (value.Length != 12 || !RequisitesValidator.IsValidInn(value)))
                throw new ServiceException("ИНН сотрудника — 12 цифр с верной контрольной суммой (или пусто).");
            employee.Inn = value.Length == 0 ? null : value;
        }

        employee.FullName = name;
        employee.Phone = PhoneFormatter.Format(data.Phone);
        employee.PositionId = data.PositionId;
        // A null rate is allowed and clears it. Only negative values are refused.
        if (data.HourPay is { } pay and < 0)
            throw new ServiceException("Ставка за нормо-час не может быть отрицательной.");
        employee.HourPay = data.HourPay;
        // Must run before the shift removal below, because it sets LastDay, which defaults to
        // today for a new dismissal.
        ApplyDates(employee, data);

        // Увольнение: смены после последнего рабочего дня удаляются.
        if (!data.IsActive && employee.LastDay is { } lastWorkDate)
        {
            // Shifts on the last working day stay. For example, last day the 10th removes shifts
            // from the 11th on.
            var stamp = lastWorkDate.Date.AddDays(1);
            var removed = await db.WorkShifts
                .Where(s => s.EmployeeId == employee.Id && s.Date >= stamp).ToListAsync();
            db.WorkShifts.RemoveRange(removed);
        }

        // Written only now, because ApplyDates and the licence check above read the previous
        // IsActive.
        employee.IsActive = data.IsActive;
        employee.CanLogin = data.CanLogin;
        employee.LimitedLogin = limited;

        // Сменить PIN другому сотруднику — только с допуском; себе — без него.
        if (newPin != null && data.Id != 0 && employee.PinHash != null && data.Id != session.EmployeeId)
            await grants.DemandAsync(Grant.OtherPin, "сменить PIN другому сотруднику");

        // The grant check above sits first, so a refused demand stops before the hash changes.
        if (newPin != null) employee.PinHash = PinHasher.Hash(newPin);

        // Изменение допусков требует своего допуска.
        if (data.GrantsAdded is { } added && added != employee.GrantsAdded ||
            data.GrantsRemoved is { } removed2 && removed2 != employee.GrantsRemoved)
        {
            await grants.DemandAsync(Grant.Grants, "менять допуски");
            employee.GrantsAdded = data.GrantsAdded ?? employee.GrantsAdded;
            employee.GrantsRemoved = data.GrantsRemoved ?? employee.GrantsRemoved;
        }

        // New employees have no earlier terms, so no history row is written.
        if (termsBefore != null)
        {
            // The navigation still holds the position loaded with the card. It is refreshed to the
            // new PositionId before the comparison.
            employee.Position = employee.PositionId is { } id ? await db.Positions.FindAsync(id) : null;
            var termsNow = SalaryTerms.Of(employee);

            if (termsNow != termsBefore)
            {
                await grants.DemandAsync(Grant.PayTerms, "менять должность или ставку сотрудника");

                await PayTermsHistory.ChangeAsync(db, employee.Id, termsBefore, termsNow,
                    data.TermsSince ?? await periods.PartStartAsync());
            }
        }

        // One save commits the card, the responsibility transfer, the removed shifts and the terms
        // history together.
        await db.SaveChangesAsync();
        return employee;
    }

    /// <summary>Даты найма и последнего рабочего дня.</summary>
    void ApplyDates(Employee employee, EmployeeData data)
    {
        var today = clock.Now.Date;

        // Дату найма при правке не сбрасываем, если поле не пришло в «карточке».
        if (data.HiredOn is { } hiredOn)
            employee.HiredOn = hiredOn.Date;

        // Working clears LastDay. For a dismissal with no date, today is used only if the employee
        // was working or had no date. An already dismissed employee keeps the stored day.
        if (data.IsActive)
            employee.LastDay = null;
        else if (data.LastDay is { } lastDay)
            employee.LastDay = lastDay.Date;
        else if (employee.IsActive || employee.LastDay == null)
            employee.LastDay = today;

        // Runs after both dates are settled, so a hire date moved past an old last day is caught
        // too.
        if (employee.HiredOn is { } hired && employee.LastDay is { } bye && bye < hired)
            throw new ServiceException("Последний рабочий день раньше дня, с которого сотрудник работает.");
    }

    /// <summary>
    /// Смену ответственного за кассу подтверждает нынешний ответственный (его PIN),
    /// ответственным может быть только работающий сотрудник с PIN.
    /// </summary>
    static async Task ApplyResponsibilityAsync(AppDbContext db, Employee employee, EmployeeData data, string? newPin)
    {
        // A null flag keeps the current value. Dismissal always removes responsibility.
        var wants = (data.IsCashResponsible ?? employee.IsCashResponsible) && data.IsActive;

        var current = await db.Employees.FirstOrDefaultAsync(e => e.IsCashResponsible && e.IsActive);
        // A new employee (Id 0) never counts as the current holder.
        var keepsResponsibility = current != null && current.Id == employee.Id && employee.Id != 0;

        // Передать другому, снять с себя, сменить PIN у ответственного — все это под PIN-ом нынешнего ответственного.
        var ownerTurnover = (!wants && keepsResponsibility) || (wants && !keepsResponsibility && current != null)
            || (keepsResponsibility && newPin != null);

        // current is non-null here: every branch of ownerTurnover needs it, directly or through
        // keepsResponsibility.
        if (ownerTurnover)
        {
            // The PIN checked is the current holder's, not the edited employee's. On a handover
            // the receiver does not confirm.
            if (string.IsNullOrWhiteSpace(data.ResponsiblePin) || !PinHasher.Verify(data.ResponsiblePin.Trim(), current!.PinHash))
                throw new ServiceException($"Нужен PIN нынешнего ответственного за кассу ({current!.FullName}).");
        }

        // The new PIN counts as well, so responsibility and a first PIN can be set in one save.
        if (wants && employee.PinHash == null && newPin == null)
            throw new ServiceException("Ответственному за кассу нужен PIN: задайте его в карточке — им подтверждается разбор расхождений.");

        // The previous holder is tracked by this context and is cleared in the same save, so there
        // is only ever one holder.
        if (wants && !keepsResponsibility && current != null)
            current.IsCashResponsible = false;

        employee.IsCashResponsible = wants;
    }

    /// <summary>Правка только имени и телефона; остальное в карточке остается как было.</summary>
    public async Task UpdateAsync(int id, string fullName, string phone)
    {
        // The stored position, status, login and rate are passed back, so SaveAsync leaves them as
        // they are.
        var employee = await GetAsync(id);
        await SaveAsync(new EmployeeData(id, fullName, phone, employee.PositionId, employee.IsActive, employee.CanLogin,
            null, null, null, null, employee.HourPay));
    }

    /// <summary>Сменить PIN сотрудника.</summary>
    public async Task ChangePinAsync(int id, string newPin)
    {
        // Checked before loading, so a bad format never touches the database.
        if (!PinHasher.IsValidFormat(newPin))
            throw new ServiceException("PIN — от 4 до 8 цифр.");

        var employee = await GetAsync(id);
        await SaveAsync(new EmployeeData(id, employee.FullName, employee.Phone, employee.PositionId, employee.IsActive,
            employee.CanLogin, newPin, null, null, null, employee.HourPay));
    }

    /// <summary>Удалить сотрудника.</summary>
    public async Task DeleteAsync(int id)
    {
        session.Demand("удалять сотрудников");

        if (id == session.EmployeeId)
            throw new ServiceException("Нельзя удалить самого себя. Войдите под другим мастером.");

        await using var db = await dbFactory.CreateDbContextAsync();

        var employee = await db.Employees.FindAsync(id)
            ?? throw new ServiceException("Сотрудник не найден.");

        // Must come first. Otherwise the only PIN that can confirm cash discrepancies would go
        // with the row.
        if (employee.IsCashResponsible)
            throw new ServiceException("Это ответственный за кассу — сначала передайте ответственность другому сотруднику (с его PIN).");

        // Only an active master with full login has to leave someone else able to log in.
        if (employee.CanLogin && employee.IsActive)
            await EnsureAnotherMasterAsync(db, id);

        db.Employees.Remove(employee);

        await db.SaveChangesAsync();
    }

    // ---------------------------------------------------------------- внутреннее

    async Task<Employee> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id)
            ?? throw new ServiceException("Сотрудник не найден.");
    }

    /// <summary>Без этого в программу после следующего запуска не войдет никто.</summary>
    static async Task EnsureAnotherMasterAsync(AppDbContext db, int exceptId)
    {
        var hasAnother = await db.Employees.AnyAsync(
            e => e.Id != exceptId && e.CanLogin && e.IsActive);

        if (!hasAnother)
            throw new ServiceException("Это последний мастер с входом в программу — без него в программу будет не войти.");
    }

    static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
