using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Kkt;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Оплата заказа-наряда. Проводка единственная на любой движок:
///
/// Живая касса (<see cref="Kkt.KktService"/>): движок сначала возвращает план чека, и только потом в базу пишется
/// ровно одна запись. Выставили карту по терминалу — проводка ЖДЁТ его
/// подтверждения: операция ЗАПИСЫВАЕТСЯ в базу первой, а платёж появляется
/// только после одобрения. Так в базе нет платежей, которых терминал не провёл.
///
/// Учётный режим: касса молчит, чека нет.
/// </summary>
public sealed class PaymentService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly UserSession _session;
    private readonly IClock _clock;
    private readonly KktService _kkt;

    public PaymentService(IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock, KktService kkt)
    {
        _dbFactory = dbFactory;
        _session = session;
        _clock = clock;
        _kkt = kkt;
    }

    /// <summary>Активные кассы.</summary>
    public async Task<List<CashAccount>> CashAccountsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var accounts = await db.CashAccounts.AsNoTracking()
            .Where(c => c.IsActive)
            .ToListAsync();
        // Сортировка в памяти: регистрозависимый порядок SQLite ставил бы строчные в конец.
        return accounts.OrderBy(c => c.Type).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Принимает оплату и сразу зачитывает её в наряд. Все суммы — копейки.
    /// </summary>
    public async Task<Payment> AddAsync(
        int orderId,
        long amount,
        int cashAccountId,
        string? comment,
        IReadOnlyDictionary<int, IReadOnlyList<string>>? codes = null)
    {
        _session.Demand("принимать оплату");
        _session.DemandReception("принимать оплату");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var order = await LoadAsync(db, orderId);

        // A closed order still takes payment when it belongs to a contract; otherwise it must be
        // reopened first.
        if (order.Status == WorkOrderStatus.Closed && order.ContractId is null)
            throw new ServiceException("Наряд проведён. Чтобы принять оплату, сначала переоткройте его.");

        var account = await db.CashAccounts.FindAsync(cashAccountId);
        if (account is null || !account.IsActive) throw new ServiceException("Выберите кассу.");
        // A null plan means accounting mode: no check is created or printed.
        var plan = await _kkt.PlanAsync(db, order, account, amount, false, codes);

        // On the card path this method returns only the payment RecordAsync writes after approval;
        // otherwise ByCardAsync throws.
        if (plan is { ByTerminal: true })
        {
            // По карте платёж не записывается сразу: его пишет RecordAsync,
            // когда терминал ответит «одобрено».
            CardOperation op = _kkt.NewOperation(plan, CardOperationKind.Payment, amount, null);
            op.For = PaymentKind.Order;
            op.ClientId = order.ClientId;
            op.WorkOrderId = orderId;
            op.CashAccountId = cashAccountId;
            op.Comment = Clean(comment);
            return await ByCardAsync(db, plan, op);
        }

        var payment = db.Payments.Add(new Payment
        {
            Date = _clock.Now,
            ClientId = order.ClientId,
            WorkOrderId = orderId,
            CashAccountId = cashAccountId,
            Amount = amount,
            Comment = Clean(comment),
        }).Entity;

        // Added to the same context, so one SaveChanges saves the check and the payment together.
        FiscalCheck? check = plan is null ? null : db.FiscalChecks.Add(_kkt.NewCheck(plan, payment)).Entity;

        // Платёж и учётный итог наряда меняются одновременно — иначе наряд
        // покажет оплату, а прочитает остаток, или наоборот.
        await RecalculateAsync(db, order, amount);
        await SaveAndPrintAsync(db, check);
        return payment;
    }

    /// <summary>
    /// Почему оплату нельзя удалить, или null, если можно. Та же проверка, что у
    /// удаления, — экранная форма показывает ПРИЧИНУ.
    /// </summary>
    public async Task<string?> WhyNotDeleteAsync(int paymentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var payment = await db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == paymentId)
            ?? throw new ServiceException("Оплата не найдена.");

        return await WhyNotDeleteAsync(db, payment);
    }

    private async Task<string?> WhyNotDeleteAsync(AppDbContext db, Payment payment)
    {
        // Offsets and already canceled payments raise no objection here; CancelAsync rejects
        // canceled ones on its own.
        if (payment.Kind == PaymentKind.AdvanceOffset || payment.IsCanceled) return null;

        // Возврат удаляется только в тот же день и пока смена не сдана.
        if (payment.Kind is PaymentKind.AdvanceRefund or PaymentKind.Refund)
        {
            // A refund can be deleted only on its own calendar day and only while no shift has
            // closed after it.
            var atTheSameTime = payment.Date.Date == _clock.Now.Date
                && !await ShiftHandedOverSinceAsync(db, payment.Date);
            return atTheSameTime ? null : "Возврат уже отдан клиенту и попал в кассу своего дня — удалить его нельзя.";
        }

        // An order or advance payment with a live refund cannot be deleted; the refund has to go
        // first.
        if (await db.Payments.AnyAsync(p => p.RefundOfId == payment.Id && !p.IsCanceled))
            return "По этой оплате уже оформлен возврат клиенту — удалить её нельзя. Сначала удалите возврат.";

        string back = payment.Kind == PaymentKind.Advance
            ? "Деньги клиенту возвращаются в его карточке: «Вернуть аванс…»."
            : "Деньги клиенту возвращаются кнопкой «Вернуть деньги…» — возврат запишется сегодняшним днём.";

        // A printed check blocks deletion regardless of date or shift.
        if (await KktService.HasPrintedCheckAsync(db, payment.Id))
            return "По этой оплате пробит чек — удалить её нельзя, только вернуть деньги с чеком возврата. "
                + back;

        // Отменить можно только оплату сегодняшнего дня, в которой ошиблись при вводе.
        if (payment.Date.Date != _clock.Now.Date)
            return $"Оплата от {payment.Date:dd.MM.yyyy} — удалить можно только оплату сегодняшнего дня, введённую по ошибке. "
                + back;

        // Смена, в которую пришла оплата, уже сдана — исправляют возвратом.
        if (await ShiftHandedOverSinceAsync(db, payment.Date))
            return "Смена кассы, в которую пришла эта оплата, уже сдана — удалить её нельзя. " + back;

        return null;
    }

    /// <summary>Смена после момента закрыта — события в базе уже случились в этом порядке.</summary>
    private static Task<bool> ShiftHandedOverSinceAsync(AppDbContext db, DateTime moment)
        => db.CashShifts.AnyAsync(s => s.ClosedAt != null && s.ClosedAt > moment);

    /// <summary>
    /// Deletion marks the row canceled rather than removing it; the trimmed reason must be
    /// non-empty and is checked before the database is opened.
    /// </summary>
    public async Task CancelAsync(int paymentId, string? reason)
    {
        _session.Demand("удалять оплату");
        _session.DemandReception("удалять оплату");

        string why = reason?.Trim() ?? "";
        if (why == "")
            throw new ServiceException("Укажите причину удаления оплаты — она попадёт в журнал денег и отчёты.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var payment = await db.Payments.FindAsync(paymentId)
            ?? throw new ServiceException("Оплата не найдена.");
        if (payment.IsCanceled)
            throw new ServiceException("Оплата уже удалена.");

        string? notAllowed = await WhyNotDeleteAsync(db, payment);
        if (notAllowed is not null) throw new ServiceException(notAllowed);

        // Throws for a closed order without a contract before anything is changed; advances give
        // null.
        var order = await OrderOfAsync(db, payment, "удалить оплату");

        // Аванс удаляется, только пока он целиком на балансе клиента.
        bool backBalance = payment.Kind == PaymentKind.Advance
            && await BalanceAsync(db, payment.ClientId) < payment.Amount;
        // Example: advance 5000, 2000 of it offset into an order, balance 3000 < 5000, so deletion
        // is refused.
        if (backBalance)
            throw new ServiceException("Этот аванс уже зачтён в наряд или возвращён. Сначала удалите зачёт (в наряде) или возврат.");

        // По карте деньги возвращает терминал.
        var plan = await _kkt.PlanReturnAsync(db, payment);
        // Card path: the payment stays intact here; RecordAsync marks it canceled (Cancels = true)
        // only after the terminal approves the refund.
        if (plan is { } card && card.Plan is { ByTerminal: true })
        {
            CardOperation op = _kkt.NewOperation(card.Plan, CardOperationKind.Refund, payment.Amount, card.Receipt);
            op.For = payment.Kind;
            op.ClientId = payment.ClientId;
            op.WorkOrderId = payment.WorkOrderId;
            op.CashAccountId = payment.CashAccountId.GetValueOrDefault();
            op.ReturnOfPaymentId = payment.Id;
            op.Cancels = true;
            op.Reason = why;
            await ByCardAsync(db, card.Plan, op);
            return;
        }

        Cancel(payment, why);

        // The return check refers to the original receipt from the plan.
        FiscalCheck? check = plan is { } planned
            ? db.FiscalChecks.Add(_kkt.NewCheck(planned.Plan, payment, returnOf: planned.Receipt)).Entity
            : null;

        // Payments without an order, such as advances, change no order total.
        if (order is not null) await RecalculateAsync(db, order, -payment.Amount);

        await SaveAndPrintAsync(db, check);
        // Runs after saving, so contract debts are recalculated against the saved return.
        await AfterReturnAsync(db, order);
    }

    /// <summary>
    /// Возвращает клиенту деньги оплаты наряда с чеком возврата.
    /// Запись об оплате не правится и не стирается: возврат — это новая строка
    /// со знаком минус.
    /// </summary>
    public async Task<Payment> RefundAsync(int paymentId, string? reason)
    {
        _session.Demand("возвращать деньги клиенту");
        _session.DemandReception("возвращать деньги клиенту");

        // Same rule as CancelAsync: the trimmed reason must be non-empty.
        string why = reason?.Trim() ?? "";
        if (why == "")
            throw new ServiceException("Укажите причину возврата — она попадёт в журнал денег и отчёты.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var payment = await db.Payments.FindAsync(paymentId)
            ?? throw new ServiceException("Оплата не найдена.");
        if (payment.IsCanceled)
            throw new ServiceException("Оплата удалена — возвращать нечего.");
        // Only order payments with a cash account can be refunded here; that desk id is used for
        // the withdrawal and for the refund row.
        if (payment.Kind != PaymentKind.Order
            || payment.CashAccountId is not { } deskId)
            throw new ServiceException(payment.Kind == PaymentKind.Advance
                ? "Аванс возвращается в карточке клиента: «Вернуть аванс…»."
                : "Вернуть можно только оплату наряда.");

        // Дважды одну и ту же оплату не вернуть.
        if (await db.Payments.AnyAsync(p => p.RefundOfId == payment.Id && !p.IsCanceled))
            throw new ServiceException("Эта оплата уже возвращена клиенту.");

        var order = await OrderOfAsync(db, payment, "вернуть деньги");

        // Списание из кассы проверяется внутри TakeOutAsync.
        await MoneyService.TakeOutAsync(db, deskId, payment.Amount);
        var plan = await _kkt.PlanReturnAsync(db, payment);
        if (plan is { } card && card.Plan is { ByTerminal: true })
        {
            CardOperation op = _kkt.NewOperation(card.Plan, CardOperationKind.Refund, payment.Amount, card.Receipt);
            op.For = PaymentKind.Refund;
            op.ClientId = payment.ClientId;
            op.WorkOrderId = payment.WorkOrderId;
            op.CashAccountId = deskId;
            op.ReturnOfPaymentId = payment.Id;
            op.Cancels = false;
            op.Reason = why;
            return await ByCardAsync(db, card.Plan, op);
        }

        // The original payment is left unchanged; the refund is a separate negative row linked by
        // RefundOfId.
        var refund = db.Payments.Add(RefundOf(payment, deskId, payment.Amount, why, _clock.Now)).Entity;

        FiscalCheck? check = plan is { } planned
            ? db.FiscalChecks.Add(_kkt.NewCheck(planned.Plan, refund, returnOf: planned.Receipt)).Entity
            : null;

        if (order is not null) await RecalculateAsync(db, order, -payment.Amount);

        await SaveAndPrintAsync(db, check);
        await AfterReturnAsync(db, order);
        return refund;
    }

    /// <summary>
    /// The amount comes in positive and is stored negated: 150000 kopecks become -150000.
    /// </summary>
    private static Payment RefundOf(Payment payment, int deskId, long amount, string why, DateTime when) => new()
    {
        Date = when,
        Kind = PaymentKind.Refund,
        ClientId = payment.ClientId,
        WorkOrderId = payment.WorkOrderId,
        CashAccountId = deskId,
        Amount = -amount,
        Comment = why,
        RefundOfId = payment.Id,
    };

    /// <summary>Отмечает платёж удалённым — общая часть <see cref="CancelAsync"/> и записи операции по карте.</summary>
    private void Cancel(Payment payment, string why)
    {
        payment.IsCanceled = true;
        payment.CancelReason = why;
        payment.CanceledAt = _clock.Now;
        payment.CanceledById = _session.EmployeeId;
    }

    /// <summary>Наряд платежа; проведённый наряд без договора сначала переоткрывают.</summary>
    private static async Task<WorkOrder?> OrderOfAsync(AppDbContext db, Payment payment, string what)
    {
        // Payments without an order, such as advances, return null and skip the closed-order
        // check.
        if (payment.WorkOrderId is not { } workOrderId) return null;
        var order = await LoadAsync(db, workOrderId);
        if (order.Status == WorkOrderStatus.Closed && order.ContractId is null)
            throw new ServiceException("Наряд проведён. Чтобы " + what + ", сначала переоткройте его.");
        return order;
    }

    /// <summary>После возврата по проведённому наряду договора досчитывает долги договора из предоплаты.</summary>
    private async Task AfterReturnAsync(AppDbContext db, WorkOrder? order)
    {
        // Only closed contract orders are processed; an open order or a missing contract does
        // nothing.
        if (order?.Status == WorkOrderStatus.Closed && order.ContractId is { } contractId)
        {
            var contract = await db.FleetContracts.FirstOrDefaultAsync(c => c.Id == contractId);
            if (contract is not null)
                await FleetService.PayDebtsAsync(db, contract, _clock.Now, "из предоплаты");
        }
    }

    /// <summary>Сводка по нарядам клиента: число нарядов, их сумма, оплачено и долг.</summary>
    public async Task<ClientAccount> ClientAccountAsync(int clientId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await db.WorkOrders.AsNoTracking()
            .Where(o => o.ClientId == clientId)
            .Select(o => new { o.Total, o.PaidTotal })
            .ToListAsync();

        // Debt counts only positive remainders, so an overpaid order does not offset another:
        // totals 1000 and 1000, paid 1200 and 0, give debt 1000, not 800.
        return new ClientAccount(
            orders.Count,
            orders.Sum(o => o.Total),
            orders.Sum(o => o.PaidTotal),
            orders.Sum(o => Math.Max(0L, o.Total - o.PaidTotal)));
    }

    // -------------------------------------------------------------------
    //  Баланс клиента — его аванс: внесённое минус возвращённое и зачтённое в наряды.
    // -------------------------------------------------------------------

    /// <summary>Баланс клиента — его аванс.</summary>
    public async Task<long> ClientBalanceAsync(int clientId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await BalanceAsync(db, clientId);
    }

    /// <summary>Баланс клиента на открытом контексте.</summary>
    internal static async Task<long> BalanceAsync(AppDbContext db, int clientId)
    {
        // Order payments and refunds are excluded. Advances count as stored, AdvanceRefund rows
        // are already negative, and offsets are negated below: a 5000 advance, a 1000 refund and a
        // 2000 offset give 2000.
        var payments = await db.Payments
            .Where(p => p.ClientId == clientId && !p.IsCanceled
                && p.Kind != PaymentKind.Order && p.Kind != PaymentKind.Refund)
            .Select(p => new { p.Kind, p.Amount })
            .ToListAsync();

        // Зачёт — списание аванса в наряд, вычитается.
        return payments.Sum(r => r.Kind == PaymentKind.AdvanceOffset ? -r.Amount : r.Amount);
    }

    /// <summary>Движения аванса клиента: взносы, возвраты и зачёты в наряды.</summary>
    public async Task<List<Payment>> AdvancesAsync(int clientId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Payments.AsNoTracking()
            .Include(p => p.CashAccount)
            .Include(p => p.CanceledBy)
            .Where(p => p.ClientId == clientId
                && p.Kind != PaymentKind.Order
                && p.Kind != PaymentKind.Refund)
            .OrderByDescending(p => p.Date)
            .ToListAsync();
    }

    /// <summary>
    /// Принимает аванс клиента; при подключённой кассе пробивает чек,
    /// учёт без «железа» пройдёт молча.
    /// </summary>
    public async Task<Payment> AddAdvanceAsync(int clientId, long amount, int cashAccountId, string? comment)
    {
        _session.Demand("работать с авансами");
        _session.DemandReception("работать с авансами");

        // Zero or negative amounts are rejected before the database is opened.
        if (amount <= 0) throw new ServiceException("Сумма аванса должна быть больше нуля.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        if (await db.Clients.FindAsync(clientId) is null)
            throw new ServiceException("Клиент не найден.");

        var account = await db.CashAccounts.FindAsync(cashAccountId);
        if (account is null || !account.IsActive) throw new ServiceException("Выберите кассу.");

        var plan = await _kkt.PlanAdvanceAsync(db, clientId, account, amount, false);

        // Аванс по карте — через операцию: платёж запишется после одобрения терминала.
        if (plan is { ByTerminal: true })
        {
            CardOperation op = _kkt.NewOperation(plan, CardOperationKind.Payment, amount, null);
            op.For = PaymentKind.Advance;
            op.ClientId = clientId;
            op.CashAccountId = cashAccountId;
            op.Comment = Clean(comment);
            return await ByCardAsync(db, plan, op);
        }

        var payment = db.Payments.Add(new Payment
        {
            Date = _clock.Now,
            Kind = PaymentKind.Advance,
            ClientId = clientId,
            CashAccountId = cashAccountId,
            Amount = amount,
            Comment = Clean(comment),
        }).Entity;

        await SaveAndPrintAsync(db, plan is null ? null : db.FiscalChecks.Add(_kkt.NewCheck(plan, payment)).Entity);
        return payment;
    }

    /// <summary>Возвращает клиенту деньги аванса из выбранной кассы.</summary>
    public async Task<Payment> RefundAdvanceAsync(int clientId, long amount, int cashAccountId, string? comment)
    {
        _session.Demand("работать с авансами");
        _session.DemandReception("работать с авансами");
        if (amount <= 0) throw new ServiceException("Сумма возврата должна быть больше нуля.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Checked against the balance before any money is taken out.
        long balance = await BalanceAsync(db, clientId);
        if (amount > balance)
            throw new ServiceException($"На балансе клиента {Money.FormatRub(balance)} — вернуть больше нельзя.");

        await TouchClientAsync(db, clientId);
        // Money leaves the cash desk before the card branch, so this withdrawal applies to card
        // refunds too.
        await MoneyService.TakeOutAsync(db, cashAccountId, amount);

        var account = await db.CashAccounts.FirstAsync(c => c.Id == cashAccountId);
        var plan = await _kkt.PlanAdvanceAsync(db, clientId, account, amount, true);

        // Возврат аванса по карте — та же операция через терминал.
        if (plan is { ByTerminal: true })
        {
            CardOperation op = _kkt.NewOperation(plan, CardOperationKind.Refund, amount, null);
            op.For = PaymentKind.AdvanceRefund;
            op.ClientId = clientId;
            op.CashAccountId = cashAccountId;
            op.Comment = Clean(comment);
            return await ByCardAsync(db, plan, op);
        }

        // Stored negative, matching how BalanceAsync sums it.
        var advance = db.Payments.Add(new Payment
        {
            Date = _clock.Now,
            Kind = PaymentKind.AdvanceRefund,
            ClientId = clientId,
            CashAccountId = cashAccountId,
            Amount = -amount,
            Comment = Clean(comment),
        }).Entity;
        await SaveAndPrintAsync(db, plan is null ? null : db.FiscalChecks.Add(_kkt.NewCheck(plan, advance)).Entity);
        return advance;
    }

    /// <summary>
    /// Зачитывает аванс клиента в наряд.
    /// </summary>
    public async Task<Payment> OffsetAdvanceAsync(int orderId, long amount, IReadOnlyDictionary<int, IReadOnlyList<string>>? codes = null)
    {
        _session.Demand("работать с авансами");
        _session.DemandReception("работать с авансами");
        if (amount <= 0) throw new ServiceException("Сумма зачёта должна быть больше нуля.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var order = await LoadAsync(db, orderId);
        // Unlike AddAsync, a closed order takes no offset even under a contract.
        if (order.Status == WorkOrderStatus.Closed)
            throw new ServiceException("Наряд проведён — зачитывать в него аванс нельзя.");

        long balance = await BalanceAsync(db, order.ClientId);
        if (amount > balance)
            throw new ServiceException($"На балансе клиента {Money.FormatRub(balance)} — зачесть больше нельзя.");

        await TouchClientAsync(db, order.ClientId);

        // Due is computed from saved payments; for an overpaid order it is negative and is shown
        // as 0.
        long due = order.Total - await WorkOrderService.PaidAsync(db, orderId);
        if (amount > due)
            throw new ServiceException($"К оплате по наряду {Money.FormatRub(Math.Max(0, due))} — зачесть больше нельзя.");

        var plan = await _kkt.PlanOffsetAsync(db, orderId, amount, codes);

        // Зачёт аванса — движение баланса (OrderUse) без кассы.
        var payment = db.Payments.Add(new Payment
        {
            Date = _clock.Now,
            Kind = PaymentKind.AdvanceOffset,
            ClientId = order.ClientId,
            WorkOrderId = orderId,
            Amount = amount,
            Comment = "Зачёт аванса",
        }).Entity;

        FiscalCheck? check = plan is null ? null : db.FiscalChecks.Add(_kkt.NewCheck(plan, payment)).Entity;

        // Called before saving, as in AddAsync: the unsaved offset is passed as the change.
        await RecalculateAsync(db, order, amount);
        await SaveAndPrintAsync(db, check);
        return payment;
    }

    // -------------------------------------------------------------------
    //  Операция по карте: платёж и чек приходят в базу только с
    //  подтверждения терминала.
    // -------------------------------------------------------------------

    /// <summary>
    /// Выполняет операцию по карте до конца — пока терминал не одобрит или не
    /// откажет. Если он ответить так и не смог, выбрасывает
    /// <see cref="CardOutcomeUnknownException"/>, и операция остаётся в базе ждать:
    /// <see cref="SettleCardsAsync"/> при следующем входе спросит терминал о ней снова.
    /// </summary>
    private async Task<Payment> ByCardAsync(AppDbContext db, CheckPlan plan, CardOperation op)
    {
        // Операция записывается в базу до обращения к терминалу: журнал — решение
        // наперёд, а не память о результате.
        await SettleCardsAsync();
        db.CardOperations.Add(op);
        // Saved before the terminal call, so an operation interrupted mid-call remains Sending and
        // SettleCardsAsync asks about it next time.
        await db.SaveChangesAsync();

        CardOperationState outcome = await _kkt.TerminalAsync(plan, op);

        // A refused operation moved no money, so a save failure after it propagates unchanged; in
        // any other state the result may be lost, and it is reported as unknown.
        try { await db.SaveChangesAsync(); }
        catch (Exception e) when ((e is DbUpdateException or ServiceException) && outcome != CardOperationState.Refused)
        {
            throw new CardOutcomeUnknownException(Unheard(op,
                (outcome == CardOperationState.Approved ? "терминал одобрил, но " : "")
                + "программа не смогла это записать: " + e.Message));
        }

        // RecordAsync works in its own context and transaction.
        return outcome switch
        {
            CardOperationState.Approved => await RecordAsync(op.Id),
            CardOperationState.Refused => throw new KktException(op.Error ?? "Терминал отказал.", false),
            _ => throw new CardOutcomeUnknownException(Unheard(op, op.Error)),
        };
    }

    /// <summary>Сообщение кассиру о неизвестном исходе операции по карте.</summary>
    private static string Unheard(CardOperation op, string? why) =>
        (op.Kind == CardOperationKind.Payment
            ? "Неизвестно, списал ли терминал " + Money.FormatRub(op.Amount) + " с карты"
            : "Неизвестно, вернул ли терминал " + Money.FormatRub(op.Amount) + " на карту")
        + (string.IsNullOrWhiteSpace(why) ? "." : ": " + why.Trim().TrimEnd('.') + ".")
        + "\n\n"
        + (op.Kind == CardOperationKind.Payment ? "Не принимайте оплату" : "Не возвращайте деньги") + " ещё раз: посмотрите чек терминала. "
        + "Программа сама спросит терминал при следующем входе; решить вручную — «Деньги» → «Непробитые чеки».";

    /// <summary>
    /// Терминал одобрил операцию по карте: деньги прошли, и пора записать
    /// платёж (он и зачитает оплату в наряд) и чек. Безопасно повторять —
    /// повтор отдаст уже записанное.
    /// </summary>
    private async Task<Payment> RecordAsync(int operationId)
    {
        WorkOrder? order = null;
        Payment payment;
        FiscalCheck check;
        await using (AppDbContext db = await _dbFactory.CreateDbContextAsync())
        await using (var transaction = await db.BeginWorkAsync())
        {
            // Repeat calls: an already recorded operation returns its existing payment without
            // writing anything.
            CardOperation op = await db.CardOperations.FirstAsync(o => o.Id == operationId);
            if (op.State == CardOperationState.Recorded
                && op.PaymentId is { } recordedId)
            {
                return await db.Payments.AsNoTracking().FirstAsync(p => p.Id == recordedId);
            }

            if (op.State != CardOperationState.Approved)
                throw new ServiceException("Терминал эту операцию не одобрил — записывать нечего.");

            if (op.WorkOrderId is { } orderId)
                order = await LoadAsync(db, orderId);

            if (op.ReturnOfPaymentId is { } returnedId)
            {
                Payment refunded = await db.Payments.FirstAsync(p => p.Id == returnedId);

                // Удаление кассиром отменяет саму оплату, возврат клиенту добавляет строку со знаком минус.
                bool wasCanceled = refunded.IsCanceled;
                if (op.Cancels)
                {
                    if (!refunded.IsCanceled) Cancel(refunded, op.Reason);
                    payment = refunded;
                }
                else
                {
                    payment = db.Payments.Add(RefundOf(refunded, op.CashAccountId, op.Amount, op.Reason, op.Date)).Entity;
                }

                // Unprinted checks of the returned payment are dropped, so no sale check is
                // printed after the money has gone back.
                foreach (FiscalCheck pending in await db.FiscalChecks
                    .Where(c => c.PaymentId == refunded.Id && c.State == FiscalCheckState.Pending).ToListAsync())
                    pending.State = FiscalCheckState.Dropped;

                if (order is not null)
                    await RecalculateAsync(db, order, !op.Cancels ? -op.Amount : wasCanceled ? 0L : -refunded.Amount);
            }
            else
            {
                // Advance refunds are stored negative, as in RefundAdvanceAsync; other kinds are
                // stored positive.
                payment = db.Payments.Add(new Payment
                {
                    Date = op.Date,
                    Kind = op.For,
                    ClientId = op.ClientId,
                    WorkOrderId = op.WorkOrderId,
                    CashAccountId = op.CashAccountId,
                    Amount = op.For == PaymentKind.AdvanceRefund ? -op.Amount : op.Amount,
                    Comment = op.Comment,
                }).Entity;
                // Only order operations change an order; advances have none.
                if (order is not null) await RecalculateAsync(db, order, op.Amount);
            }

            check = db.FiscalChecks.Add(_kkt.CheckOf(op, payment)).Entity;

            // The payment id exists only after this save, so the state and PaymentId follow in a
            // second save; the transaction commits both together.
            await db.SaveChangesAsync();
            op.State = CardOperationState.Recorded;
            op.PaymentId = payment.Id;
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        }

        // Printed after the commit, outside the transaction; a print failure leaves the recorded
        // payment in place.
        await _kkt.PrintAsync(check.Id);

        // Проведённый наряд после возврата досчитывается, как в CancelAsync.
        if (order is not null && order.Status == WorkOrderStatus.Closed
            && (payment.Kind == PaymentKind.Refund || payment.IsCanceled))
        {
            // The first context is already disposed, so a new one is opened.
            await using AppDbContext after = await _dbFactory.CreateDbContextAsync();
            await AfterReturnAsync(after, order);
        }

        return payment;
    }

    /// <summary>
    /// Операции по карте, исход которых сейчас неизвестен, — новые сверху.
    /// </summary>
    public async Task<List<CardOperationRow>> UnsettledCardsAsync()
    {
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        // An operation that is approved but not yet recorded also counts as unsettled.
        var rows = await db.CardOperations.AsNoTracking()
            .Where(o => o.State == CardOperationState.Sending || o.State == CardOperationState.Unknown
                || o.State == CardOperationState.Approved)
            .OrderByDescending(o => o.Date)
            .ToListAsync();

        // Имена клиентов — в том числе скрытых глобальным фильтром.
        var ids = rows.Select(o => o.ClientId).Distinct().ToList();
        var names = await db.Clients.AsNoTracking().IgnoreQueryFilters()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        // A client missing from the lookup gets an empty name.
        return rows.Select(o => new CardOperationRow(o, names.GetValueOrDefault(o.ClientId) ?? "")).ToList();
    }

    /// <summary>
    /// Спрашивает терминал об операциях этого места с неизвестным исходом и
    /// записывает одобренные. Возвращает число записанных платежей.
    /// </summary>
    public async Task<int> SettleCardsAsync()
    {
        // Без кассы, места или вошедшего сотрудника спрашивать некого.
        if (!await _kkt.WorksAsync() || await _kkt.HereAsync() is not { } here
            || _session.EmployeeId is null)
            return 0;

        List<int> open;
        // Only operations whose Pc matches this place's Pc.
        await using (AppDbContext db = await _dbFactory.CreateDbContextAsync())
            open = await db.CardOperations.AsNoTracking()
                .Where(o => o.State == CardOperationState.Sending || o.State == CardOperationState.Unknown || o.State == CardOperationState.Approved)
                .Where(o => o.Pc == here.Pc)
                .Select(o => o.Id)
                .ToListAsync();

        int written = 0;
        // Each operation is settled on its own; a ServiceException skips only that one, while
        // other exceptions stop the loop.
        foreach (int id in open)
        {
            try
            {
                if (await SettleCardAsync(id, null) is not null) written++;
            }
            catch (ServiceException)
            {
                // Спросим при следующем входе.
            }
        }
        return written;
    }

    /// <summary>
    /// Решает исход операции по карте — спросив терминал или со слов кассира
    /// (<paramref name="verdict"/>). Возвращает записанный платёж, или null,
    /// если операция не одобрена.
    /// </summary>
    public async Task<Payment?> SettleCardAsync(int operationId, CardVerdict? verdict)
    {
        CardOperation op;
        await using (AppDbContext db = await _dbFactory.CreateDbContextAsync())
        {
            op = await db.CardOperations.FirstOrDefaultAsync(o => o.Id == operationId)
                ?? throw new ServiceException("Операция не найдена.");

            // Final states: nothing to record.
            if (op.State is CardOperationState.Refused or CardOperationState.Recorded or CardOperationState.Dropped)
                return null;
            // An approved but unrecorded operation goes straight to RecordAsync without asking
            // again.
            if (op.State != CardOperationState.Approved)
            {
                if (verdict is { } v)
                {
                    // A cashier's verdict needs this separate permission; asking the terminal does
                    // not.
                    _session.Demand("решать за терминал");
                    // A declined verdict sets Dropped, not Refused; both make later calls return
                    // null.
                    op.State = v == CardVerdict.Approved ? CardOperationState.Approved : CardOperationState.Dropped;
                    op.Error = v == CardVerdict.Approved ? "Деньги прошли — со слов кассира" : "Деньги не прошли — со слов кассира";
                }
                else
                {
                    await _kkt.AskTerminalAsync(op);
                }
                // Saved before RecordAsync, which reads the operation through its own context.
                await db.SaveChangesAsync();
            }
        }
        return op.State == CardOperationState.Approved ? await RecordAsync(op.Id) : null;
    }

    /// <summary>
    /// Сначала сохраняет проводку, потом пробивает чек, если он есть.
    /// </summary>
    private async Task SaveAndPrintAsync(AppDbContext db, FiscalCheck? check)
    {
        // Printing follows the save, so a check is never printed for an entry whose save threw.
        await db.SaveChangesAsync();
        if (check is not null) await _kkt.PrintAsync(check.Id);
    }

    /// <summary>
    /// Blank text becomes null; other text is trimmed.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Платежи клиента не входят в его версионируемый журнал, поэтому счётчик версии двигаем за него вручную.</summary>
    private static async Task TouchClientAsync(AppDbContext db, int clientId)
    {
        var client = await db.Clients.IgnoreQueryFilters().FirstAsync(c => c.Id == clientId);
        db.Touch(client);
    }

    /// <summary>Меняет оплаченную сумму наряда на <paramref name="change"/> копеек и пересчитывает остаток.</summary>
    private static async Task RecalculateAsync(AppDbContext db, WorkOrder order, long change)
    {
        // PaidAsync plus change: callers pass the amount of the entry that is not yet saved.
        order.PaidTotal = await WorkOrderService.PaidAsync(db, order.Id) + change;
        WorkOrderMath.Recalculate(order);
    }

    private static async Task<WorkOrder> LoadAsync(AppDbContext db, int orderId)
        => await db.WorkOrders.Include(o => o.Works).Include(o => o.Parts)
               .FirstOrDefaultAsync(o => o.Id == orderId)
           ?? throw new ServiceException("Заказ-наряд не найден.");
}
