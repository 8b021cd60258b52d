/*
 * Manages cash shifts on the single cash desk, which is the active Cash-type account with the
 * lowest Id. The methods report state, open a shift, close the caller's own shift, append shift
 * notes and list history. Opening and closing each create their own context and transaction. They
 * save before committing, so the shift change and any difference operation succeed or fail
 * together. The expected amount always comes from MoneyService.BalanceOfAsync. A mismatch with the
 * counted cash becomes a ShiftDifference cash operation linked to the shift.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace VelvoRix.Services;

/// <summary>Смена кассы. Пока одна касса («Наличные») и один кассир на ПК: кто принял — открыл смену.</summary>
public sealed class CashShiftService
{
    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly UserSession session;
    private readonly IClock clock;

    public CashShiftService(IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock)
    {
        this.dbFactory = dbFactory;
        this.session = session;
        this.clock = clock;
    }

    /// <summary>Состояние кассы: остаток, открытая смена (если есть) и последняя принятая.</summary>
    public async Task<CashShiftState> StateAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var desk = await DeskAsync(db);
        // With no desk configured, the state is empty and the balance is reported as 0 without
        // querying shifts.
        if (desk is null)
            return new CashShiftState(null, 0, null, null);

        // Takes the newest shift across all accounts; Id breaks ties when two shifts share the
        // same OpenedAt.
        var last = await db.CashShifts.AsNoTracking()
            .Include(s => s.Employee).Include(s => s.ClosedBy)
            .OrderByDescending(s => s.OpenedAt).ThenByDescending(s => s.Id)
            .FirstOrDefaultAsync();

        // Only the newest shift counts as open; an older shift left unclosed is not reported here.
        var open = last is { ClosedAt: null } ? last : null;
        return new CashShiftState(desk, await MoneyService.BalanceOfAsync(db, desk.Id), open, last);
    }

    /// <summary>
    /// Принять смену: открывает новую. Если есть чужая принятая смена — она закрывается автоматически
    /// (смену не сдали), её расхождение не считается. Расхождение нашей смены записывается отдельной операцией.
    /// </summary>
    public async Task<CashShift> OpenAsync(long counted, string? comment, string? notes = null)
    {
        session.Demand("принимать смену");
        session.DemandReception("принимать смену");
        // Zero is allowed, since an empty drawer is a valid count.
        if (counted < 0)
            throw new ServiceException("Сумма не может быть отрицательной.");

        if (session.EmployeeId is not { } me)
            throw new ServiceException("Сначала войдите в программу.");

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var desk = await DeskAsync(db)
            ?? throw new ServiceException("Нет кассы «Наличные» (Справочники → Кассы).");
        db.Touch(desk);
        var now = clock.Now;
        // The balance is read before any change in this transaction, so it is the amount the books
        // expect right now.
        var expected = await MoneyService.BalanceOfAsync(db, desk.Id);

        // Finds an unclosed shift of any employee, with no ordering, so the code relies on at most
        // one being open at a time.
        var open = await db.CashShifts.Include(s => s.Employee)
            .FirstOrDefaultAsync(s => s.ClosedAt == null);
        if (open is not null && open.EmployeeId == me)
            throw new ServiceException("Ваша смена уже принята.");

        // The abandoned shift takes the newcomer's count and balance as its closing figures, but
        // no difference operation is recorded for it.
        if (open is not null)
        {
            open.ClosedAt = now;
            open.ClosingExpected = expected;
            open.ClosingCounted = counted;
            open.ClosedById = me;
            open.Comment = Join(open.Comment, "смену не сдали — закрыта при приёме следующим мастером");
        }

        var shift = db.CashShifts.Add(new CashShift
        {
            EmployeeId = me,
            CashAccountId = desk.Id,
            OpenedAt = now,
            OpeningExpected = expected,
            OpeningCounted = counted,
            Comment = Clean(comment),
            Notes = Clean(notes),
        }).Entity;

        await db.SaveChangesAsync(); // нужен Id смены для операции-расхождения
        // Example: expected 5000 and counted 4800 give a difference of -200, recorded as a
        // shortage "при приёме смены".
        if (counted != expected)
            AddDifference(db, desk, shift, counted - expected, now,
                open is null ? "при приёме смены" : $"при приёме смены (прежний мастер: {open.Employee?.FullName}, смену не сдали)");

        // The second save persists the difference operation; commit only follows both saves, so a
        // failure leaves neither the shift nor the operation behind.
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return shift;
    }

    /// <summary>Сдать смену: закрывает принятую мной. Расхождение со счётом — отдельной операцией.</summary>
    public async Task<CashShift> CloseAsync(long counted, string? comment, string? notes = null)
    {
        session.Demand("сдавать смену");
        session.DemandReception("сдавать смену");
        if (counted < 0)
            throw new ServiceException("Сумма не может быть отрицательной.");

        if (session.EmployeeId is not { } me)
            throw new ServiceException("Сначала войдите в программу.");

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        // Only the caller's own open shift can be closed; another employee's shift is closed only
        // through OpenAsync.
        var shift = await db.CashShifts.Include(s => s.CashAccount)
            .FirstOrDefaultAsync(s => s.ClosedAt == null && s.EmployeeId == me)
            ?? throw new ServiceException("У вас нет принятой смены.");
        var now = clock.Now;
        // The balance is taken for the shift's own account, not for the desk found by DeskAsync.
        var expected = await MoneyService.BalanceOfAsync(db, shift.CashAccountId);

        shift.ClosedAt = now;
        shift.ClosingExpected = expected;
        shift.ClosingCounted = counted;
        shift.ClosedById = me;
        // The new comment is appended to any earlier one, while Notes is overwritten, so passing
        // no notes clears them.
        shift.Comment = Join(shift.Comment, Clean(comment));
        shift.Notes = Clean(notes);

        if (counted != expected)
            AddDifference(db, shift.CashAccount, shift, counted - expected, now, "при сдаче смены");

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return shift;
    }

    /// <summary>Заметки текущей (по ПК — общей) смены; null — смена не принята.</summary>
    public async Task<string> OpenNotesAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // An open shift with no notes yields an empty string, while no open shift yields null from
        // FirstOrDefaultAsync; callers can tell the two apart.
        return await db.CashShifts.AsNoTracking()
            .Where(s => s.ClosedAt == null)
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => s.Notes ?? "")
            .FirstOrDefaultAsync();
    }

    /// <summary>Дописать строку в заметки текущей смены.</summary>
    public async Task<string> AddNotesAsync(string text)
    {
        session.Demand("писать заметки смены");
        // Null, empty or whitespace-only text is rejected before any database work.
        var note = Clean(text) ?? throw new ServiceException("Заметка пустая.");

        await using var db = await dbFactory.CreateDbContextAsync();
        var shift = await db.CashShifts
            .Where(s => s.ClosedAt == null)
            .OrderByDescending(s => s.OpenedAt)
            .FirstOrDefaultAsync()
            ?? throw new ServiceException("На ПК смена не принята — заметку некуда записать.");
        // Trailing whitespace of the existing notes is trimmed before the newline. For example,
        // "a\n  " plus "b" gives "a\nb".
        shift.Notes = string.IsNullOrWhiteSpace(shift.Notes) ? note : shift.Notes.TrimEnd() + "\n" + note;
        await db.SaveChangesAsync();
        return shift.Notes;
    }

    /// <summary>Смены за период (история) в обратном порядке.</summary>
    public async Task<List<CashShift>> HistoryAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The range is half-open on OpenedAt: shifts opened exactly at "to" are excluded.
        return await db.CashShifts.AsNoTracking()
            .Include(s => s.Employee).Include(s => s.ClosedBy).Include(s => s.CashAccount)
            .Where(s => s.OpenedAt >= from && s.OpenedAt < to)
            .OrderByDescending(s => s.OpenedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Callers only pass a nonzero difference; a positive amount is labelled a surplus and a
    /// negative one a shortage.
    /// </summary>
    private void AddDifference(AppDbContext db, CashAccount desk, CashShift shift, long difference, DateTime now, string when)
        => db.CashOperations.Add(new CashOperation
        {
            Date = now,
            CashAccountId = desk.Id,
            Kind = CashOperationKind.ShiftDifference,
            Amount = difference,
            CashShiftId = shift.Id,
            Comment = (difference > 0 ? "излишек " : "недостача ") + when + $" ({session.EmployeeName})",
        });

    private static async Task<CashAccount?> DeskAsync(AppDbContext db)
    {
        var desks = await db.CashAccounts.AsNoTracking()
            .Where(c => c.IsActive && c.Type == CashAccountType.Cash)
            .ToListAsync();
        // Ordering happens in memory after loading all matching accounts, so the lowest Id wins
        // when several desks qualify.
        return desks.OrderBy(d => d.Id).FirstOrDefault();
    }

    /// <summary>
    /// Whitespace-only input becomes null, so later null checks and Join treat it as absent.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Join skips an empty side; for example, "x" and "y" give "x; y", and null and "y" give "y".
    /// </summary>
    private static string? Join(string? a, string? b)
        => string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) ? a : $"{a}; {b}";
}
