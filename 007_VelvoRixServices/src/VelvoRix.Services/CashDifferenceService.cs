using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>Расхождения при пересменке и их ручной разбор.</summary>
public sealed class CashDifferenceService
{
    readonly IDbContextFactory<VelvoRix.Data.AppDbContext> _dbFactory;
    readonly IClock _clock;

    public CashDifferenceService(IDbContextFactory<VelvoRix.Data.AppDbContext> dbFactory, IClock clock)
    {
        _dbFactory = dbFactory;
        _clock = clock;
    }

    /// <summary>
    /// Неразобранные расхождения вместе с сотрудниками, за которыми они числятся.
    /// </summary>
    public async Task<List<OpenDifference>> OpenAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var reviewed = db.CashDifferenceReviews.Select(r => r.CashOperationId);

        var operations = await db.CashOperations.AsNoTracking()
            .Include(o => o.CashShift).ThenInclude(s => s.Employee) // смена и её владелец
            .Where(o => o.Kind == CashOperationKind.ShiftDifference && !o.IsCanceled
                        && o.Amount != 0 && !reviewed.Contains(o.Id))
            .OrderBy(o => o.Date).ThenBy(o => o.Id)
            .ToListAsync();

        var result = new List<OpenDifference>();
        foreach (var o in operations)
        {
            var shift = o.CashShift;
            // Расхождение на сдаче числится за владельцем этой смены; при открытии —
            // за владельцем предыдущей смены.
            var atHandover = shift != null && o.Date != shift.OpenedAt;
            Employee? holding = atHandover ? shift!.Employee : null;
            if (!atHandover && shift is not null)
                holding = await db.CashShifts.AsNoTracking().Include(s => s.Employee)
                    .Where(s => s.OpenedAt < shift.OpenedAt)
                    .OrderByDescending(s => s.OpenedAt).ThenByDescending(s => s.Id)
                    .Select(s => s.Employee).FirstOrDefaultAsync();
            result.Add(new OpenDifference(o, holding, shift?.Employee, atHandover));
        }
        return result;
    }

    /// <summary>
    /// Разбирает одно расхождение: недостачу удерживают с выбранного сотрудника либо закрывают
    /// без санкции с обязательным примечанием. Если деньги вернули в кассу, заводится приходная
    /// операция на сумму недостачи.
    /// </summary>
    public async Task<CashDifferenceReview> ResolveAsync(
        int operationId, DifferenceResolution resolution,
        int? chargedEmployeeId, bool moneyReturned, string? comment, string? responsiblePin)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();
        var operation = await db.CashOperations
            .FirstOrDefaultAsync(o => o.Id == operationId && o.Kind == CashOperationKind.ShiftDifference)
            ?? throw new ServiceException("Расхождение не найдено.");
        if (operation.IsCanceled || await db.CashDifferenceReviews.AnyAsync(r => r.CashOperationId == operationId))
            throw new ServiceException("Это расхождение уже разобрано.");

        string? text = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        var shortage = -operation.Amount; // нехватка кассы; положительная у недостачи
        if (resolution == DifferenceResolution.Charged)
        {
            if (shortage <= 0) throw new ServiceException("Удержать можно только недостачу; излишек разбирается без санкции.");
            if (chargedEmployeeId == null || await db.Employees.FindAsync(chargedEmployeeId.Value) is null)
                throw new ServiceException("Выберите, с кого удержать недостачу.");
        }
        else if (text == null)
        {
            throw new ServiceException("Напишите, в чём разобрались: что нашли и как внесли.");
        }
        if (moneyReturned && (resolution != DifferenceResolution.Explained || shortage <= 0))
            throw new ServiceException("«Деньги вернули в кассу» — только для недостачи без санкции.");

        var responsible = await EmployeeService.CheckResponsiblePinAsync(db, responsiblePin);

        var now = _clock.Now;
        var review = db.CashDifferenceReviews.Add(new CashDifferenceReview
        {
            CashOperationId = operation.Id,
            Resolution = resolution,
            ChargedEmployeeId = resolution == DifferenceResolution.Charged ? chargedEmployeeId : null,
            ChargedAmount = resolution == DifferenceResolution.Charged ? shortage : 0,
            MoneyReturned = moneyReturned,
            Comment = text,
            ResolvedById = responsible.Id,
            ResolvedAt = now
        }).Entity;

        if (moneyReturned)
        {
            // Вернувшиеся деньги приходуются в ту же кассу отдельной операцией.
            var deposit = db.CashOperations.Add(new CashOperation
            {
                Date = now,
                CashAccountId = operation.CashAccountId,
                Kind = CashOperationKind.Deposit,
                Amount = shortage,
                Comment = $"недостача при пересменке {operation.Date:dd.MM HH:mm} нашлась — возвращена в кассу ({responsible.FullName})"
            }).Entity;
            await db.SaveChangesAsync();
            review.DepositId = deposit.Id;
        }

        var charged = resolution == DifferenceResolution.Charged
            ? await db.Employees.FindAsync(chargedEmployeeId) : null;
        operation.Comment = (operation.Comment == null ? "" : operation.Comment + "; ")
                            + (charged != null
                                ? $"разобрано: удержано из зарплаты {charged.FullName}"
                                : $"разобрано без санкции: {text}")
                            + $" ({responsible.FullName} {now:dd.MM HH:mm})";
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return review;
    }
}

/// <summary>
/// Состояние кассы рабочего места: касса, ожидаемая сумма, открытая и последняя смены.
/// </summary>
public sealed record CashShiftState(CashAccount? Desk, long Expected, CashShift? Open, CashShift? Last)
{
    /// <summary>Для рабочего места задана касса.</summary>
    public bool HasDesk => Desk is not null;
}
