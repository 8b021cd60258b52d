/*
 * Keeps the list of positions and their pay terms. Listing sorts by name. Deletion is refused
 * while any employee holds the position. Saving checks the pay-scheme fields and rejects duplicate
 * names. It then records each holder's terms, applies the new fields and demands grants for pay or
 * grant changes. Per-holder history is written from a change date, and everything is stored with
 * one SaveChangesAsync on a single short-lived context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>CRUD over the job titles and their pay structure.</summary>
public sealed class PositionService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities outlive a call.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly SalaryPeriodsService periods;
    private readonly GrantService grants;

    public PositionService(IDbContextFactory<AppDbContext> dbFactory, SalaryPeriodsService periods, GrantService grants)
    {
        this.dbFactory = dbFactory;
        this.periods = periods;
        this.grants = grants;
    }

    public async Task<List<Position>> ListAsync()
    {
        await using AppDbContext db = await dbFactory.CreateDbContextAsync();
        List<Position> all = await db.Positions.AsNoTracking().ToListAsync();
        // Ordering happens in memory with the same culture-aware, case-insensitive comparison that
        // SaveAsync uses to detect duplicate names.
        return all.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<Position> SaveAsync(PositionData data)
    {
        string name = !string.IsNullOrWhiteSpace(data.Name)
            ? data.Name.Trim()
            : throw new ServiceException("Укажите название должности.");

        if (data.PayScheme == PayScheme.PercentOfWorks && data.WorkPercent is null)
            throw new ServiceException("Укажите процент от работ.");

        bool perShift = data.PayScheme == PayScheme.MasterSalary && data.SalaryAccrual == SalaryAccrual.PerShift;
        if (data.PayScheme == PayScheme.MasterSalary && !perShift && data.MonthlySalary is null)
            throw new ServiceException("Укажите оклад (можно 0).");
        if (perShift && data.ShiftPay is null)
            throw new ServiceException("Укажите, сколько платить за смену.");

        // Lifted comparisons on null are false, so a missing ShiftPay or MonthlySalary passes
        // here; only a supplied negative value fails.
        if (data.ShiftPay < 0 || data.MonthlySalary < 0)
            throw new ServiceException("Оклад и ставка за смену не могут быть отрицательными.");

        if (data.PayScheme == PayScheme.PerHour && data.HourPay is null)
            throw new ServiceException("Укажите, сколько платить за нормо-час.");
        if (data.HourPay < 0)
            throw new ServiceException("Ставка за нормо-час не может быть отрицательной.");

        await using AppDbContext db = await dbFactory.CreateDbContextAsync();
        // Every position is loaded with tracking, so the entity found below is tracked and its
        // edits are detected; the row being edited is skipped in the duplicate check by Id.
        List<Position> others = await db.Positions.ToListAsync();
        if (others.Any(p => p.Id != data.Id && string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new ServiceException($"Должность «{name}» уже есть.");

        // Id 0 means a new position; any other Id must match a loaded row.
        Position position = data.Id == 0
            ? db.Positions.Add(new Position()).Entity
            : others.FirstOrDefault(p => p.Id == data.Id) ?? throw new ServiceException("Должность не найдена.");

        // Everyone wearing this title gets the new sheet from the change date: past
        // payslips keep what they were paid under. A brand-new title worn by nobody
        // has no history to keep.
        List<Employee> holders = data.Id == 0
            ? []
            : await db.Employees.IgnoreQueryFilters().Where(e => e.PositionId == data.Id).ToListAsync();
        // Terms are captured before the position's fields are assigned, so the later
        // SalaryTerms.Of call yields the after-state for comparison.
        Dictionary<int, SalaryTerms> before = holders.ToDictionary(e => e.Id, SalaryTerms.Of);

        position.Name = name;
        position.PayScheme = data.PayScheme;
        bool monthly = data.PayScheme == PayScheme.MasterSalary;
        bool per_hour = data.PayScheme == PayScheme.PerHour;
        // Fields foreign to the chosen scheme are cleared. With PerHour, for example, HourPay is
        // kept and WorkPercent, MonthlySalary, ShiftPay and the percentages become null.
        position.WorkPercent = monthly || per_hour ? null : data.WorkPercent;
        position.HourPay = per_hour ? data.HourPay : null;
        position.SalaryAccrual = monthly ? data.SalaryAccrual : default;
        position.MonthlySalary = monthly && !perShift ? data.MonthlySalary : null;
        position.ShiftPay = perShift ? data.ShiftPay : null;
        position.RevenuePercent = monthly ? data.RevenuePercent ?? 0 : null;
        position.PartsIncomePercent = monthly ? data.PartsIncomePercent ?? 0 : null;
        if (data.RevenuePlan < 0)
            throw new ServiceException("План выручки не может быть отрицательным.");
        position.RevenuePlan = monthly ? data.RevenuePlan : null;
        if (data.MinDailyPay < 0)
            throw new ServiceException("Минимум за смену не может быть отрицательным.");
        // A minimum of zero is stored as null, the same as giving no minimum.
        position.MinDailyPay = data.MinDailyPay == 0 ? null : data.MinDailyPay;

        // A new position, or a change to any property except Name, needs the PayTerms grant; a
        // rename alone does not.
        if (db.Entry(position).State == EntityState.Added
            || db.Entry(position).Properties.Any(p => p.IsModified && p.Metadata.Name != nameof(Position.Name)))
            await grants.DemandAsync(Grant.PayTerms, "менять должности и условия оплаты");

        // A null Grants leaves the current grants untouched, and the Grants permission is demanded
        // only when the value actually differs.
        if (data.Grants is { } given && given != position.Grants)
        {
            await grants.DemandAsync(Grant.Grants, "менять допуски");
            position.Grants = given;
        }

        if (holders.Count > 0)
        {
            // Without an explicit date, history starts at the date returned by
            // periods.PartStartAsync.
            DateTime since = data.Since ?? await periods.PartStartAsync();
            foreach (Employee e in holders)
                await PayTermsHistory.ChangeAsync(db, e.Id, before[e.Id], SalaryTerms.Of(e), since);
        }

        // History entries and the position are saved together; a failed grant demand above leaves
        // nothing written.
        await db.SaveChangesAsync();
        return position;
    }

    public async Task DeleteAsync(int id)
    {
        // Permission is checked before any data is read.
        await grants.DemandAsync(Grant.PayTerms, "менять должности и условия оплаты");
        await using AppDbContext db = await dbFactory.CreateDbContextAsync();
        Position position = await db.Positions.FindAsync(id) ?? throw new ServiceException("Должность не найдена.");
        // Unlike SaveAsync, this query keeps the context's query filters, so employees those
        // filters hide do not block the deletion.
        List<string> holders = await db.Employees.Where(e => e.PositionId == id).Select(e => e.FullName).ToListAsync();
        if (holders.Count > 0)
            throw new ServiceException(
                "Должность назначена сотрудникам: " + string.Join(", ", holders) + ". Сначала смените им должность.");

        db.Positions.Remove(position);
        await db.SaveChangesAsync();
    }
}
