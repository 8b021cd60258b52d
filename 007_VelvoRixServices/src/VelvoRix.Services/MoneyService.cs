/*
 * Tracks money across cash accounts and turns it into balances, period summaries, a money journal
 * and a discount report. It also records deposits, withdrawals, expenses, salary payments and
 * transfers, and cancels them. A balance is never stored: it is always the sum of the signed
 * amounts of non-canceled payments and cash operations that have an account. Writes go through
 * AddAsync or TransferAsync, which use TakeOutAsync to stop a Cash-type account from going below
 * zero. Canceling marks rows with a reason instead of removing them. Each public method opens its
 * own context from the factory, so no context is shared between calls.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

public sealed class MoneyService(IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock, SalaryService salary, SettingsService settings)
{
    /// <summary>
    /// Journal caption for an operation with no cash account, unless it is a supplier refund, which
    /// gets its own caption.
    /// </summary>
    public const string CashlessCaption = "Безнал";

    /// <summary>
    /// For these kinds the journal row carries the operation id. CancelOperationAsync accepts these
    /// kinds plus the two salary kinds and rejects every other kind.
    /// </summary>
    private static readonly CashOperationKind[] ManualKinds =
    [
        CashOperationKind.Deposit,
        CashOperationKind.Withdrawal,
        CashOperationKind.Expense,
        CashOperationKind.TransferOut,
        CashOperationKind.TransferIn
    ];

    /// <summary>
    /// Only active accounts are returned. The culture-aware name ordering runs in memory after
    /// loading.
    /// </summary>
    public async Task<List<CashAccount>> CashAccountsAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return (await db.CashAccounts.AsNoTracking().Where(c => c.IsActive).ToListAsync())
            .OrderBy(c => c.Type).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The balance is taken at the end of the day of at. For example, at = 5 Mar 14:30 gives till =
    /// 6 Mar 00:00, so all of 5 Mar counts. A null at counts every movement, and an account with no
    /// movements gets 0.
    /// </summary>
    public async Task<List<CashBalance>> BalancesAsync(DateTime? at = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var accounts = await db.CashAccounts.AsNoTracking().Where(c => c.IsActive).ToListAsync();
        var till = at?.Date.AddDays(1) ?? DateTime.MaxValue;
        var movements = await MovementsAsync(db, till);
        return accounts.OrderBy(a => a.Type).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(a => new CashBalance(a, movements.Where(m => m.AccountId == a.Id).Sum(m => m.Amount)))
            .ToList();
    }

    /// <summary>
    /// The closing figure is opening + income − outgo. For example, opening 1000 with +500 and −200
    /// inside the period gives income 500, outgo 200 and closing 1300. A null from makes opening 0
    /// for every account, and a null to takes movements up to the latest.
    /// </summary>
    public async Task<List<CashPeriodRow>> PeriodAsync(DateTime? from, DateTime? to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var accounts = await db.CashAccounts.AsNoTracking().Where(c => c.IsActive).ToListAsync();
        var start = from?.Date ?? DateTime.MinValue;
        var till = to?.Date.AddDays(1) ?? DateTime.MaxValue;
        var movements = await MovementsAsync(db, till);
        return accounts.OrderBy(a => a.Type).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(a =>
            {
                // Movements are loaded once for all accounts and filtered per account in memory.
                // Movements of inactive accounts are loaded but never shown.
                var own = movements.Where(m => m.AccountId == a.Id).ToList();
                var opening = own.Where(m => m.Date < start).Sum(m => m.Amount);
                var within = own.Where(m => m.Date >= start).ToList();
                var income = within.Where(m => m.Amount > 0).Sum(m => m.Amount);
                // Negative amounts are summed and then negated, so outgo is a positive number.
                var outgo = -within.Where(m => m.Amount < 0).Sum(m => m.Amount);
                return new CashPeriodRow(a, opening, income, outgo, opening + income - outgo);
            })
            .ToList();
    }

    /// <summary>
    /// Payments and cash operations are merged into one list of signed amounts dated strictly
    /// before till. Rows without an account, such as cashless ones, and canceled rows are left out.
    /// </summary>
    private static async Task<List<Movement>> MovementsAsync(AppDbContext db, DateTime till)
    {
        // The anonymous projection keeps the query to three columns. The Movement records are
        // built after loading.
        var payments = (await db.Payments.AsNoTracking()
            .Where(p => !p.IsCanceled && p.CashAccountId != null && p.Date < till)
            .Select(p => new { AccountId = p.CashAccountId!.Value, p.Date, p.Amount })
            .ToListAsync())
            .Select(p => new Movement(p.AccountId, p.Date, p.Amount));
        var operations = (await db.CashOperations.AsNoTracking()
            .Where(o => !o.IsCanceled && o.CashAccountId != null && o.Date < till)
            .Select(o => new { AccountId = o.CashAccountId!.Value, o.Date, o.Amount })
            .ToListAsync())
            .Select(o => new Movement(o.AccountId, o.Date, o.Amount));
        return payments.Concat(operations).ToList();
    }

    /// <summary>Остаток кассы: проведённые деньги минус выданное. Безнал (без кассы) не считается.</summary>
    internal static async Task<long> BalanceOfAsync(AppDbContext db, int accountId)
    {
        // Unlike MovementsAsync there is no date cutoff, so future-dated rows count too. The sums
        // are computed in the database, and an account with no rows gives 0.
        var paid = await db.Payments.Where(p => !p.IsCanceled && p.CashAccountId == accountId).SumAsync(p => p.Amount);
        var operations = await db.CashOperations.Where(o => !o.IsCanceled && o.CashAccountId == accountId).SumAsync(o => o.Amount);
        return paid + operations;
    }

    /// <summary>Проверяет, что из кассы можно выдать указанную сумму, и возвращает кассу.
    /// Из кассы «Наличные» выдать больше, чем там есть, нельзя.</summary>
    internal static async Task<CashAccount> TakeOutAsync(AppDbContext db, int accountId, long amount)
    {
        var account = await db.CashAccounts.FindAsync(accountId);
        // A missing account and an inactive one get the same message.
        if (account is null || !account.IsActive) throw new ServiceException("Выберите кассу.");
        // Only Cash-type accounts are checked against their balance. Other types may be taken
        // below zero.
        if (account.Type == CashAccountType.Cash)
        {
            db.Touch(account);
            var balance = await BalanceOfAsync(db, accountId);
            // Taking exactly the balance is allowed. With a balance of 500, taking 500 passes and
            // taking 501 throws.
            if (balance < amount)
                throw new ServiceException($"В кассе «{account.Name}» сейчас {Money.FormatRub(balance)} — столько выдать нельзя. "
                    + @"Если деньги на самом деле есть, сначала внесите их («Внесение»).");
        }
        return account;
    }

    /// <summary>Движение денег за период: оплаты, внесения, выдачи и перемещения. С withDeleted
    /// показываются и удалённые строки — с причиной.</summary>
    public async Task<List<MoneyJournalRow>> JournalAsync(DateTime from, DateTime to, bool withDeleted)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Both ends of the range are inclusive, and the range is compared against full timestamps,
        // not whole days. Advance offset payments are never shown.
        var payments = await db.Payments.AsNoTracking()
            .Include(p => p.CashAccount).Include(p => p.Client).Include(p => p.CanceledBy)
            .Where(p => p.Date >= from && p.Date <= to && (withDeleted || !p.IsCanceled) && p.Kind != PaymentKind.AdvanceOffset)
            .ToListAsync();
        var operations = await db.CashOperations.AsNoTracking()
            .Include(o => o.CashAccount).Include(o => o.CanceledBy).Include(o => o.ExpenseCategory).Include(o => o.Employee)
            .Where(o => o.Date >= from && o.Date <= to && (withDeleted || !o.IsCanceled))
            .ToListAsync();
        // The paired rows are looked up with no date or cancel filter. This way a transfer can
        // name its counterpart account even when that row is outside the period or canceled.
        var pairs = operations.Where(o => o.PairId != null).Select(o => o.PairId!.Value).ToHashSet();
        var pairAccounts = await db.CashOperations.AsNoTracking()
            .Include(o => o.CashAccount)
            .Where(o => pairs.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, o => o.CashAccount?.Name);
        // Payment rows carry the payment id and the work order number. Operation rows carry their
        // id only when the kind is in ManualKinds.
        var rows = payments.Select(p => new MoneyJournalRow(p.Date, p.CashCaption, p.Amount, PaymentText(p),
                p.IsCanceled, Deleted(p.IsCanceled, p.CanceledAt, p.CanceledBy, p.CancelReason),
                p.WorkOrderId, null, p.Id,
                AuditFormatter.EnumCaption(p.Kind)) { AccountType = p.CashAccount?.Type })
            .Concat(operations.Select(o => new MoneyJournalRow(o.Date,
                    o.CashAccount?.Name ?? (o.Kind == CashOperationKind.SupplierRefund ? "На счету у поставщика" : CashlessCaption),
                    o.Amount, OperationText(o, o.PairId is int id ? pairAccounts.GetValueOrDefault(id) : null),
                    o.IsCanceled, Deleted(o.IsCanceled, o.CanceledAt, o.CanceledBy, o.CancelReason),
                    null, ManualKinds.Contains(o.Kind) ? o.Id : null, null,
                    AuditFormatter.EnumCaption(o.Kind))
                {
                    // An operation without an account is shown as Bank type, matching the cashless
                    // caption. The exception is a supplier refund, which gets no type.
                    AccountType = o.CashAccount?.Type ?? (o.Kind == CashOperationKind.SupplierRefund ? (CashAccountType?)null : CashAccountType.Bank),
                    OperationKind = o.Kind, PairId = o.PairId
                }))
            .OrderByDescending(r => r.Date)
            .ToList();
        // Payments and operations are mixed and sorted newest first.
        return rows;
    }

    /// <summary>Скидки, данные на закрытии нарядов, за период — по дате закрытия заказ-наряда.</summary>
    public async Task<List<DiscountRow>> DiscountsAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Global query filters are switched off. The only exclusions are the ones written here:
        // deleted, not closed, closed outside [from, to], or with no discount.
        var orders = await db.WorkOrders.AsNoTracking().IgnoreQueryFilters().Include(o => o.Client)
            .Where(o => !o.IsDeleted && o.Status == WorkOrderStatus.Closed && o.ClosedAt >= from && o.ClosedAt <= to && o.DiscountTotal > 0)
            .ToListAsync();
        // The last value is the undiscounted total of works and parts.
        return orders.OrderByDescending(o => o.ClosedAt)
            .Select(o => new DiscountRow(o.Id, o.ClosedAt, o.Client?.Name ?? "",
                WorkOrderMath.DiscountText(o.WorksDiscountPercent, o.WorksDiscountAmount),
                WorkOrderMath.DiscountText(o.PartsDiscountPercent, o.PartsDiscountAmount),
                WorkOrderMath.WorksDiscount(o), WorkOrderMath.PartsDiscount(o), o.WorksTotal + o.PartsTotal))
            .ToList();
    }

    /// <summary>Краткое описание оплаты для журнала денег — как оно появилось.</summary>
    private static string PaymentText(Payment p) => (p.Kind switch
    {
        PaymentKind.Advance => p.CashAccount?.Type == CashAccountType.Bank ? "Поступление по безналу" : "Аванс клиента",
        PaymentKind.AdvanceRefund => "Возврат аванса",
        PaymentKind.AdvanceOffset => $"Зачёт аванса в наряд № {p.WorkOrderId}",
        PaymentKind.Refund => $"Возврат оплаты по наряду № {p.WorkOrderId}",
        _ => p.WorkOrderId is int n ? $"Оплата по наряду № {n}" : "Оплата",
    }) + " — " + p.Client?.Name + (p.Comment is null ? "" : $" ({p.Comment})");

    /// <summary>«Как появилось» для внесения, выдачи и перемещения.</summary>
    private static string OperationText(CashOperation o, string? pairAccount)
    {
        // A transfer with no known counterpart name shows empty quotes.
        var kind = o.Kind switch
        {
            CashOperationKind.Expense => "Расход: " + (o.ExpenseCategory?.Name ?? "без статьи"),
            CashOperationKind.TransferOut => "Перемещение в «" + pairAccount + "»",
            CashOperationKind.TransferIn => "Перемещение из «" + pairAccount + "»",
            CashOperationKind.SalaryAdvance or CashOperationKind.SalaryPayout => AuditFormatter.EnumCaption(o.Kind) + ": " + o.Employee?.FullName,
            _ => AuditFormatter.EnumCaption(o.Kind),
        };
        // An expense tied to an employee gets the name appended after the category.
        if (o.Kind == CashOperationKind.Expense && o.Employee is not null) kind += ", " + o.Employee.FullName;
        // Supplier kinds use ": " before the comment, and all other kinds use " — ".
        return kind + (o.Comment is null ? "" : (o.Kind is CashOperationKind.SupplierPayment or CashOperationKind.SupplierRefund ? ": " : " — ") + o.Comment);
    }

    /// <summary>Внесение денег в кассу — выручка без наряда.</summary>
    public Task<CashOperation> DepositAsync(int accountId, long amount, string? comment)
        => AddAsync(CashOperationKind.Deposit, accountId, amount, comment);

    /// <summary>Выдача денег из кассы — нельзя выдать больше, чем в кассе есть.</summary>
    public Task<CashOperation> WithdrawAsync(int accountId, long amount, string? comment)
        => AddAsync(CashOperationKind.Withdrawal, accountId, -amount, comment, requireComment: true);

    /// <summary>Расход кассы. Статья обязательна — это попадает в отчёты о затратах.</summary>
    public async Task<CashOperation> ExpenseAsync(int accountId, int categoryId, long amount, int? employeeId, string? comment)
    {
        // This context is used only to validate the category and the employee. AddAsync opens its
        // own context for the write.
        await using var db = await dbFactory.CreateDbContextAsync();
        var category = await db.ExpenseCategories.FindAsync(categoryId);
        if (category is null || !category.IsActive) throw new ServiceException("Выберите статью расхода.");
        // The employee is optional and is checked only when given.
        if (employeeId is int id && await db.Employees.FindAsync(id) is null)
            throw new ServiceException("Сотрудник не найден.");
        // The amount is negated because AddAsync accepts only positive amounts for deposits.
        return await AddAsync(CashOperationKind.Expense, accountId, -amount, comment, o => { o.ExpenseCategoryId = categoryId; o.EmployeeId = employeeId; });
    }

    /// <summary>Разрешено ли выдавать зарплату больше, чем сотрудники отработали (аванс).</summary>
    public async Task<bool> SalaryOverpayAllowedAsync() => await settings.GetAsync("Salary.AllowOverpay") != "0";

    /// <summary>
    /// Stores "1" or "0". When reading, any value other than "0" counts as allowed, including a
    /// setting that was never written.
    /// </summary>
    public Task SetSalaryOverpayAllowedAsync(bool allowed)
    {
        session.Demand("менять настройки зарплаты");
        return settings.SetAsync("Salary.AllowOverpay", allowed ? "1" : "0");
    }

    /// <summary>Выплата сотруднику — аванс или окончательный расчёт; в отчёте о зарплате строка погашает долг.</summary>
    public async Task<CashOperation> PaySalaryAsync(int employeeId, int accountId, long amount, bool isAdvance, string? comment)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        if (await db.Employees.FindAsync(employeeId) is null) throw new ServiceException("Сотрудник не найден.");
        // The debt limit applies only when overpaying is off. A zero or negative amount skips the
        // check here and is rejected later by AddAsync.
        if (!await SalaryOverpayAllowedAsync() && amount > 0)
        {
            var debt = await salary.DebtAsync(employeeId);
            // For example, with a debt of 3000, paying 5000 throws and names 3000. With a debt of
            // 0 or less, any positive amount throws the second message.
            if (amount > debt)
                throw new ServiceException(debt > 0
                    ? "Выдать можно не больше долга перед сотрудником — " + Money.FormatRub(debt)
                      + ". Выдавать больше (сотрудник отработает) — Справочники → «Должности»."
                    : "Сотруднику сейчас ничего не причитается. Выдавать больше начисленного (сотрудник отработает) — Справочники → «Должности».");
        }
        // The amount is negated like any payout, and the employee is set through the fill
        // callback.
        return await AddAsync(isAdvance ? CashOperationKind.SalaryAdvance : CashOperationKind.SalaryPayout,
            accountId, -amount, comment, o => o.EmployeeId = employeeId);
    }

    /// <summary>Перемещение между кассами — одна транзакция, две проводки, связанные PairId.
    /// Из кассы с остатком, которого не хватает, перемещать нельзя: иначе «нал» и факт в кассе разойдутся.</summary>
    public async Task TransferAsync(int fromId, int toId, long amount, string? comment)
    {
        session.Demand("работать с деньгами");
        session.DemandReception("вносить, выдавать и перемещать деньги");
        if (amount <= 0) throw new ServiceException("Сумма должна быть больше нуля.");
        // Moving money to the same account is rejected before any database work.
        if (fromId == toId) throw new ServiceException("Выберите две разные кассы.");
        await using var db = await dbFactory.CreateDbContextAsync();
        // All three saves below happen before CommitAsync at the end. A failure in between, such
        // as an invalid destination, throws before the commit.
        await using var transaction = await db.BeginWorkAsync();
        // The source is validated, and its balance checked if it is Cash, before the destination
        // is looked at.
        await TakeOutAsync(db, fromId, amount);
        var to = await db.CashAccounts.FindAsync(toId);
        if (to is null || !to.IsActive) throw new ServiceException("Выберите кассу, куда перемещаете деньги.");
        // Both rows share one timestamp and the same cleaned comment.
        var now = clock.Now;
        var text = Clean(comment);
        var outgoing = db.CashOperations.Add(new CashOperation
        {
            Date = now, CashAccountId = fromId, Kind = CashOperationKind.TransferOut, Amount = -amount, Comment = text
        }).Entity;
        // This save is needed first so that outgoing.Id exists for the incoming row's PairId.
        await db.SaveChangesAsync();
        var incoming = db.CashOperations.Add(new CashOperation
        {
            Date = now, CashAccountId = toId, Kind = CashOperationKind.TransferIn, Amount = amount, Comment = text, PairId = outgoing.Id
        }).Entity;
        await db.SaveChangesAsync();
        // Closing the pair needs a third save. For example, if the outgoing row is id 41 and the
        // incoming row is id 42, then 42 points to 41 and 41 then points to 42.
        outgoing.PairId = incoming.Id;
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>Аннулирование внесения, выдачи или перемещения — вместе с парной проводкой перемещения.</summary>
    public async Task CancelOperationAsync(int operationId, string reason)
    {
        session.Demand("работать с деньгами");
        session.DemandReception("вносить, выдавать и перемещать деньги");
        // A reason that is null, empty or only whitespace is rejected. A valid reason is stored
        // trimmed.
        var why = reason?.Trim();
        if (string.IsNullOrEmpty(why)) throw new ServiceException("Укажите причину удаления — она попадёт в журнал денег и отчёты.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var operation = await db.CashOperations.FindAsync(operationId) ?? throw new ServiceException("Операция не найдена.");
        if (operation.IsCanceled) throw new ServiceException("Операция уже удалена.");
        // Supplier payments and supplier refunds each have their own message. Any other kind not
        // allowed here falls back to the shift-handover message.
        if (!ManualKinds.Contains(operation.Kind) && operation.Kind is not (CashOperationKind.SalaryAdvance or CashOperationKind.SalaryPayout))
            throw new ServiceException(operation.Kind switch
            {
                CashOperationKind.SupplierPayment => "Оплата поставщику удаляется вместе с приходом: распроведите приход.",
                CashOperationKind.SupplierRefund => "Эти деньги убираются отменой возврата поставщику (Склад → Возвраты поставщику).",
                _ => "Расхождение при пересменке удалить нельзя.",
            });
        var rows = new List<CashOperation> { operation };
        // A transfer is canceled together with its counterpart, if that row is still active.
        // Canceling a transfer of 500 into a Cash account that now holds 300 throws, because the
        // incoming half would take 500 out.
        if (operation.PairId is int pairId && await db.CashOperations.FindAsync(pairId) is { IsCanceled: false } pair)
            rows.Add(pair);
        // Удаление внесения забирает деньги из кассы — они должны там быть.
        foreach (var row in rows.Where(r => r.Amount > 0))
            await TakeOutAsync(db, row.CashAccountId!.Value, row.Amount);
        // All rows are marked before the single save, so both halves of a transfer are canceled
        // together.
        foreach (var row in rows)
        {
            row.IsCanceled = true;
            row.CancelReason = why;
            row.CanceledAt = clock.Now;
            row.CanceledById = session.EmployeeId;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Every non-deposit caller passes a negative amount. The fill callback sets kind-specific
    /// fields before the row is added.
    /// </summary>
    private async Task<CashOperation> AddAsync(CashOperationKind kind, int accountId, long signedAmount, string? comment,
        Action<CashOperation>? fill = null, bool requireComment = false)
    {
        session.Demand("работать с деньгами");
        session.DemandReception("вносить, выдавать и перемещать деньги");
        // This reads as (kind is Deposit) != (amount > 0). A deposit of +100 passes and a deposit
        // of −5 throws. A withdrawal passed as −100 passes, while +100 throws.
        if (signedAmount == 0 || kind == CashOperationKind.Deposit != (signedAmount > 0))
            throw new ServiceException("Сумма должна быть больше нуля.");
        if (requireComment && string.IsNullOrWhiteSpace(comment))
            throw new ServiceException("Напишите, кому и зачем выданы деньги.");
        await using var db = await dbFactory.CreateDbContextAsync();
        // A negative amount is validated and balance-checked by TakeOutAsync. A positive amount
        // only needs an active account.
        if (signedAmount < 0) await TakeOutAsync(db, accountId, -signedAmount);
        else if (await db.CashAccounts.FindAsync(accountId) is not { IsActive: true })
            throw new ServiceException("Выберите кассу.");
        var operation = new CashOperation { Date = clock.Now, CashAccountId = accountId, Kind = kind, Amount = signedAmount, Comment = Clean(comment) };
        fill?.Invoke(operation);
        db.CashOperations.Add(operation);
        // The saved operation is returned with its generated id.
        await db.SaveChangesAsync();
        return operation;
    }

    /// <summary>
    /// Blank text becomes null, and other text is trimmed.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Builds the deletion note for a canceled row and returns null otherwise. The employee name
    /// and the reason are included only when present.
    /// </summary>
    private static string? Deleted(bool isDeleted, DateTime? at, Employee? by, string? reason)
        => isDeleted ? $"Удалена {at:dd.MM.yyyy HH:mm}{(by is null ? "" : ", " + by.FullName)}{(reason is null ? "" : ": " + reason)}" : null;

    /// <summary>
    /// One signed amount on one account at one moment, as MovementsAsync produces it.
    /// </summary>
    private sealed record Movement(int AccountId, DateTime Date, long Amount);
}
