/*
 * Builds two read-only summaries from the database: a brief for one employee starting a shift, and
 * morning lists for the administrator that cover all masters. ForAsync finds the employee's last
 * past working day and loads every non-closed work order with client, car and parts. It then
 * filters those orders in memory into events on the employee's own orders, today's handovers and
 * late supplier deliveries, and it adds the handover notes from the newest cash shift.
 * MorningListsAsync reuses the DeliveriesAsync and CancelledAsync helpers. Every public method
 * opens its own context from the factory and passes it down to the static helpers.
 */
using System.Globalization;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Ai;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Что нужно сказать сотруднику в первую очередь, когда он пришёл на смену.
/// Собирается из того же, что уже есть в базе: наряды, оплаты, запчасти,
/// телефонные звонки и заметки оставленные предыдущей сменой.
/// </summary>
public sealed class ShiftBriefService
{
    /// <summary>
    /// Factory rather than a shared context: each public method creates a short-lived context and
    /// disposes it at the end of the call.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _db;
    private readonly IClock _clock;
    private readonly SettingsService _settings;

    public ShiftBriefService(IDbContextFactory<AppDbContext> dbFactory, IClock clock, SettingsService settings)
    {
        _db = dbFactory;
        _clock = clock;
        _settings = settings;
    }

    /// <summary>Сколько строк показывать в каждом списке смены.</summary>
    private const int MaxLines = 8;
    /// <summary>Сколько строк показывать в каждом списке сводки администратора.</summary>
    private const int MorningMax = 8;
    /// <summary>Сколько дней наряд стоит без движения, прежде чем считаться застрявшим.</summary>
    private const int StuckDays = 5;

    /// <summary>Ключ настройки с хэшем заметок, уже принятых сотрудником, — чтобы стартовое окно
    /// не повторялось на каждом включении, если ничего не поменялось.</summary>
    private static string AcceptedKey(int employeeId) => $"Home.NotesAccepted.{employeeId}";

    /// <summary>Принять заметку как есть. Сбрасывается сама: новая заметка — другой
    /// хэш, и окно снова откроется.</summary>
    public Task AcceptNotesAsync(int employeeId, string notes)
        => _settings.SetAsync(AcceptedKey(employeeId), NotesBreakdown.HashOf(notes));

    /// <summary>
    /// Assembles the brief in three sections, own-order events, today's work and handover notes,
    /// and caps each list at MaxLines.
    /// </summary>
    public async Task<ShiftBrief> ForAsync(int employeeId)
    {
        // Only the date part is kept, so every comparison below works on whole days.
        var today = _clock.Now.Date;
        await using var db = await _db.CreateDbContextAsync();

        // Последний прошлый рабочий день сотрудника: по графику или по кассовой смене.
        // Если ни того, ни другого нет — берётся последняя неделя.
        var bySchedule = await db.WorkShifts.AsNoTracking()
            .Where(s => s.EmployeeId == employeeId && s.Date < today)
            .MaxAsync(s => (DateTime?)s.Date);
        // OpenedAt < today excludes a cash shift opened this morning, so the current shift never
        // counts as the last working day.
        var lastCash = await db.CashShifts.AsNoTracking()
            .Where(s => s.EmployeeId == employeeId && s.OpenedAt < today)
            .MaxAsync(s => (DateTime?)s.OpenedAt);
        // Max over nullable dates skips nulls and gives null only when both are missing; for
        // example, a schedule day on the 10th and a cash shift on the 12th give the 12th.
        var last = new[] { bySchedule?.Date, lastCash?.Date }.Max();
        // Counting starts the day after the last worked day, so events that day, when the employee
        // was present, are left out; with no history at all the window is the last seven days.
        var since = last is { } day
            ? day.AddDays(1)
            : today.AddDays(-7);

        // Все незакрытые наряды — выборка целиком,
        // дальше отбор в памяти (внутри используются свойства сущности).
        var open = await db.WorkOrders.AsNoTracking()
            .Include(o => o.Client)
            .Include(o => o.Car)
            .Include(o => o.Parts).ThenInclude(p => p.Product)
            .Where(o => o.Status != WorkOrderStatus.Closed)
            .ToListAsync();

        // Наряды этого сотрудника.
        var mine = open
            .Where(o => o.MasterId == employeeId)
            .OrderBy(o => o.Id)
            .ToList();

        // 1. Что случилось по своим нарядам с прошлой смены.
        var mineItems = new List<BriefItem>();
        // The order of these calls matters: the lists are cut to MaxLines later, so cancelled
        // parts always survive, then arrivals, then missed calls.
        mineItems.AddRange(await CancelledAsync(db, mine));   // отменённая запчасть — первой
        mineItems.AddRange(await ArrivedAsync(db, mine, since));
        mineItems.AddRange(await MissedAsync(db, mine, since));

        // 2. Наряды на сегодня: что выдать, что оплатить.
        var todayItems = new List<BriefItem>();
        // Due and overdue orders are drawn from all open orders, not only the employee's, sorted
        // oldest due date first; a due date of the 3rd seen on the 5th yields the "срок выдачи
        // прошёл" wording.
        foreach (var o in open.Where(o => o.DueDate != null && o.DueDate.Value.Date <= today).OrderBy(o => o.DueDate))
            todayItems.Add(new BriefItem(BriefKind.Due,
                o.DueDate!.Value.Date == today ? "Выдать сегодня: " + Name(o) : $"Срок выдачи прошёл ({o.DueDate:dd.MM}): {Name(o)}",
                PayText(o), o.Id, null, null));
        // Paid orders already listed as due are skipped, so no order appears twice in the today
        // section.
        foreach (var o in open.Where(o => o.Status == WorkOrderStatus.Paid && todayItems.All(i => i.OrderId != o.Id)).OrderBy(o => o.Id))
            todayItems.Add(new BriefItem(BriefKind.Paid, "Оплачен, ждёт выдачи: " + Name(o), "проведите наряд при выдаче", o.Id, null, null));
        // Deliveries come last, so when due and paid orders already fill eight lines they are cut
        // off.
        todayItems.AddRange(await DeliveriesAsync(db, today));

        // 3. Заметки, оставленные при пересменке.
        var shifts = await db.CashShifts.AsNoTracking()
            .Include(s => s.Employee).Include(s => s.ClosedBy)
            .OrderByDescending(s => s.OpenedAt).ThenByDescending(s => s.Id)
            .Take(2)
            .ToListAsync();
        // The newest cash shift of any employee, since the query has no employee filter; its notes
        // are the ones shown.
        var current = shifts.FirstOrDefault();

        // Заметки, уже принятые этим сотрудником, повторно не показываются.
        var notes = current?.Notes;
        // Notes whose hash matches the one this employee accepted are hidden; any edit to the text
        // changes the hash and shows them again.
        if (!string.IsNullOrWhiteSpace(notes)
            && await _settings.GetAsync(AcceptedKey(employeeId)) == NotesBreakdown.HashOf(notes))
            notes = null;

        // Кто сдал смену: если текущая ещё открыта — предыдущая, иначе текущая.
        var prev = current is { ClosedAt: null }
            ? shifts.Skip(1).FirstOrDefault()
            : shifts.FirstOrDefault();
        // Null when the handing-over shift has no close time, so the brief then shows no sender
        // line.
        string? from =
            prev?.ClosedAt is { } at ? $"{PersonNames.Short(prev.Employee?.FullName ?? "")}, {at:dd.MM} в {at:HH:mm}" : null;

        // Receives notes after the acceptance check, so accepted notes arrive here as null; no
        // breakdown means no per-line list.
        var breakdown = ShiftNotesService.Read(notes, current?.NotesBreakdown);
        var lines = breakdown == null ? null : await LinesAsync(db, breakdown);

        // Notes are trimmed, and blank notes become null.
        return new ShiftBrief(last,
            mineItems.Take(MaxLines).ToList(),
            todayItems.Take(MaxLines).ToList(),
            string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(), from,
            current?.Id,
            lines);
    }

    /// <summary>
    /// Сводка для администратора: те же данные, что у смены, но по
    /// ВСЕМ мастерам и без окна смены.
    /// </summary>
    public async Task<MorningLists> MorningListsAsync()
    {
        // Same date truncation as in ForAsync; no shift window is computed here.
        var today = _clock.Now.Date;
        await using var db = await _db.CreateDbContextAsync();

        var open = await db.WorkOrders.AsNoTracking()
            .Include(o => o.Client)
            .Include(o => o.Car)
            .Include(o => o.Parts).ThenInclude(p => p.Product)
            .Where(o => o.Status != WorkOrderStatus.Closed)
            .ToListAsync();
        // Проведённые, но оплаченные не до конца наряды тоже попадают в долги.
        var delivered = await db.WorkOrders.AsNoTracking()
            .Include(o => o.Client)
            .Include(o => o.Car)
            .Where(o => o.Status == WorkOrderStatus.Closed && o.Total > o.PaidTotal)
            .ToListAsync();

        // Что выдать: готовые и с наступившим сроком выдачи.
        var give = open
            .Where(o => o.Status == WorkOrderStatus.Paid || (o.DueDate != null && o.DueDate.Value.Date <= today))
            .OrderBy(o => o.DueDate ?? DateTime.MaxValue).ThenBy(o => o.Id)
            .Select(o => NameWithClient(o) + ": " + (o.DueDate is { } due && due.Date < today
                    ? $"срок выдачи прошёл {due:dd.MM}"
                    : o.DueDate?.Date == today ? "выдать сегодня" : "ждёт выдачи")
                + (o.Total > o.PaidTotal ? ", к оплате " + Rub(o.Total - o.PaidTotal) : ", оплачен"))
            .ToList();
        // Debts join open underpaid orders with already closed ones, largest debt first; the sum
        // and count passed out cover the whole list, while only the first MaxLines get text lines.
        var owing = open.Where(o => o.Total > o.PaidTotal).Concat(delivered).OrderByDescending(o => o.Total - o.PaidTotal).ToList();
        var owingLines = owing.Take(MaxLines).Select(o => NameWithClient(o)
            + ": не оплачено " + Rub(o.Total - o.PaidTotal)
            + (o.PaidTotal > 0 ? " из " + Rub(o.Total) : "")
            + (o.Status == WorkOrderStatus.Closed ? ", наряд уже проведён" : "")).ToList();

        // Only orders flagged with a shortage are sent to the supplier-state query and to the
        // cancellation check below.
        var shortage = open.Where(o => o.HasShortage).OrderBy(o => o.Id).ToList();
        // Поставщик и резерв — одним запросом на все наряды утра.
        var states = await PartsDelivery.StatesAsync(db, shortage.Select(o => o.Id).ToList());
        // The stored details are split into lines, and at most three non-empty lines are joined
        // with "; "; otherwise a generic waiting text is used.
        var waiting = shortage.Select(o =>
        {
            // TryGetValue leaves st null for an order with no state, which falls through to the
            // generic text.
            states.TryGetValue(o.Id, out var st);
            var holding = st != null && !string.IsNullOrWhiteSpace(st.Details)
                ? string.Join("; ", st.Details!.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(3))
                : "ждёт запчастей";
            return NameWithClient(o) + ": " + holding;
        }).ToList();
        // Removes the exact title prefix written by DeliveriesAsync; if that prefix text changes,
        // Replace no longer strips it.
        var deliveries = (await DeliveriesAsync(db, today)).Select(i => i.Title.Replace("Ждём доставку: ", "") + ": " + i.Detail).ToList();
        var cancelled = (await CancelledAsync(db, shortage)).Select(i => i.Title).ToList();
        // Stuck means no shortage, not paid, and an order date at least StuckDays back; on the
        // 10th that covers orders dated the 5th or earlier, shown as "5 дн." for the 5th.
        var stuck = open.Where(o => !o.HasShortage && o.Status != WorkOrderStatus.Paid && o.Date.Date <= today.AddDays(-StuckDays))
            .OrderBy(o => o.Date)
            .Select(o => $"{NameWithClient(o)}: стоит с {o.Date:dd.MM}, {(today - o.Date.Date).Days} дн.").ToList();

        return new MorningLists(give.Take(MorningMax).ToList(), owingLines, owing.Sum(o => o.Total - o.PaidTotal), owing.Count,
            waiting.Take(MorningMax).ToList(), deliveries.Take(MorningMax).ToList(),
            cancelled.Take(MorningMax).ToList(), stuck.Take(MorningMax).ToList());
    }

    /// <summary>
    /// Kopecks become decimal rubles, and "#,0" rounds to whole rubles with the ru-RU group
    /// separator; for example, 123456 kopecks give "1 235 ₽".
    /// </summary>
    private static string Rub(long kopecks) => (kopecks / 100m).ToString("#,0", CultureInfo.GetCultureInfo("ru-RU")) + " ₽";

    /// <summary>Заказы поставщикам с доставкой, срок которых сегодня или уже прошёл,
    /// а позиции ещё не получены.</summary>
    private static async Task<List<BriefItem>> DeliveriesAsync(AppDbContext db, DateTime today)
    {
        // ExpectedDate < tomorrow includes any time today as well as every earlier day, so late
        // receipts stay listed until their lines are settled.
        var receipts = await db.Receipts.AsNoTracking()
            .Include(r => r.Supplier)
            .Include(r => r.Lines)
            .Where(r => r.Delivery == ReceiptDelivery.Awaiting && r.ExpectedDate != null && r.ExpectedDate < today.AddDays(1))
            .OrderBy(r => r.ExpectedDate)
            .ToListAsync();
        var items = new List<BriefItem>();
        foreach (var r in receipts)
        {
            // A line still pending is neither cancelled nor delivered.
            var pending = r.Lines.Count(l => !l.IsCancelled && !l.IsDelivered);
            // Receipts still marked Awaiting whose lines are all settled produce no item.
            if (pending == 0)
                continue;
            items.Add(new BriefItem(BriefKind.Delivery,
                "Ждём доставку: " + (r.Supplier?.Name ?? "поставщик") + ", " + Positions(pending),
                r.ExpectedDate!.Value.Date == today ? "сегодня" : $"срок был {r.ExpectedDate:dd.MM} — опаздывает",
                null, null, null));
        }
        return items;
    }

    /// <summary>Строки разбора заметок: наряд, к которому отнесена строка,
    /// и варианты на выбор, если наряд не определён однозначно.</summary>
    private static async Task<List<BriefNote>> LinesAsync(AppDbContext db, NotesBreakdown breakdown)
    {
        // Collects every order id the breakdown refers to, as assigned order or candidate; a
        // missing OrderId becomes 0 and is dropped by the id > 0 filter.
        var ids = breakdown.Items.SelectMany(i => (i.Candidates ?? []).Append(i.OrderId ?? 0))
            .Where(id => id > 0).Distinct().ToList();
        // A single query loads all referenced orders into a dictionary keyed by id.
        var orders = await db.WorkOrders.AsNoTracking()
            .Include(o => o.Client).Include(o => o.Car)
            .Where(o => ids.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id);
        return breakdown.Items.Select((item, index) =>
        {
            // An id that is absent from the dictionary gives a null order and therefore no order
            // name.
            var order = item.OrderId is { } id ? orders.GetValueOrDefault(id) : null;
            // Candidate ids that are not found are dropped by OfType, so the choice list can be
            // shorter than the candidate list.
            var choices = (item.Candidates ?? [])
                .Select(orders.GetValueOrDefault)
                .OfType<WorkOrder>()
                .Select(o => new BriefChoice(o.Id, Name(o) + (o.Client is { } c ? ", " + PersonNames.Short(c.Name) : "")))
                .ToList();
            // The index is the item's position in the breakdown, and the flag marks an assigned
            // order that is already closed.
            return new BriefNote(index, item, order == null ? null : Name(order), order is { Status: WorkOrderStatus.Closed }, choices);
        }).ToList();
    }

    /// <summary>Отменённые поставщиком запчасти по всем незакрытым нарядам с нехваткой.</summary>
    public async Task<List<BriefItem>> CancelledAllAsync()
    {
        await using var db = await _db.CreateDbContextAsync();
        // The same shortage orders as the morning list uses, but loaded on their own for callers
        // outside the brief.
        var orders = await db.WorkOrders.AsNoTracking()
            .Include(o => o.Client)
            .Include(o => o.Car)
            .Include(o => o.Parts).ThenInclude(p => p.Product)
            .Where(o => o.Status != WorkOrderStatus.Closed && o.HasShortage)
            .ToListAsync();
        return await CancelledAsync(db, orders);
    }

    /// <summary>Недостающие запчасти, заказ которых поставщик отменил, а новый не сделан.</summary>
    private static async Task<List<BriefItem>> CancelledAsync(AppDbContext db, List<WorkOrder> mine)
    {
        // A shortage is any part whose Quantity exceeds Secured, paired with its order; one order
        // can contribute several parts.
        var shorts = mine
            .SelectMany(o => o.Parts.Where(p => p.Quantity > p.Secured).Select(p => (Order: o, Part: p)))
            .ToList();
        if (shorts.Count == 0)
            return [];

        // One query fetches every ordered receipt line for all short products, and matching per
        // part then runs in memory.
        var products = shorts.Select(s => s.Part.ProductId).Distinct().ToList();
        var lines = await db.ReceiptLines.AsNoTracking()
            .Include(l => l.Receipt).ThenInclude(r => r.Supplier)
            .Where(l => products.Contains(l.ProductId) && l.Receipt.OrderedAt != null)
            .ToListAsync();

        var items = new List<BriefItem>();
        foreach (var (order, part) in shorts)
        {
            // Only supplier orders placed on or after the work order's date are considered for
            // that part.
            var ordered = lines
                .Where(l => l.ProductId == part.ProductId && l.Receipt.OrderedAt >= order.Date.Date)
                .ToList();
            // An item is produced only when a cancelled line exists and no other line for the
            // product is still awaited; any pending reorder suppresses it.
            var cancelled = ordered.Where(l => l.IsCancelled).MaxBy(l => l.Receipt.OrderedAt);
            var reordered = ordered.Any(l => !l.IsCancelled && !l.IsDelivered && l.Receipt.Delivery == ReceiptDelivery.Awaiting);
            if (cancelled == null || reordered)
                continue;
            items.Add(new BriefItem(BriefKind.PartCancelled,
                Name(order) + " — поставщик отменил «" + (part.Product?.Name ?? "запчасть") + "»",
                (cancelled.Receipt.Supplier?.Name ?? "поставщик") + " · не перезаказано · в наряде красная строка",
                order.Id, null, null));
        }
        return items;
    }

    /// <summary>Наряды, по которым с указанной даты пришли зарезервированные запчасти.</summary>
    private static async Task<List<BriefItem>> ArrivedAsync(AppDbContext db, List<WorkOrder> mine, DateTime since)
    {
        // An order list with no parts returns an empty result before any query.
        var partIds = mine.SelectMany(o => o.Parts).Select(p => p.Id).ToList();
        if (partIds.Count == 0)
            return [];

        // Counts reservations on batches dated from since that are tied to a receipt line, and
        // returns the distinct work order ids.
        var arrived = await db.PartReservations.AsNoTracking()
            .Where(r => partIds.Contains(r.WorkOrderPartId) && r.Batch.Date >= since && r.Batch.ReceiptLineId != null)
            .Select(r => r.WorkOrderPart.WorkOrderId)
            .Distinct()
            .ToListAsync();

        return mine.Where(o => arrived.Contains(o.Id)).Select(o =>
        {
            // Counts short positions, not units: two parts each missing three units give "2
            // позиции".
            var missing = o.Parts.Count(p => p.Quantity > p.Secured);
            return missing <= 0
                ? new BriefItem(BriefKind.PartsArrived, Name(o) + " — запчасти пришли, можно работать", "все запчасти на складе", o.Id, null, null)
                : new BriefItem(BriefKind.PartsArrived, Name(o) + " — часть запчастей пришла", "ещё ждём " + Positions(missing), o.Id, null, null);
        }).ToList();
    }

    /// <summary>Пропущенные входящие звонки клиентов по своим нарядам, на которые не перезвонили.</summary>
    private static async Task<List<BriefItem>> MissedAsync(AppDbContext db, List<WorkOrder> mine, DateTime since)
    {
        var clients = mine.Select(o => o.ClientId).Distinct().ToList();
        if (clients.Count == 0)
            return [];

        // Newest calls come first, so g.First() in each group below is the latest call.
        var calls = await db.PhoneCalls.AsNoTracking()
            .Where(c => c.Direction == CallDirection.Incoming && c.Ended && !c.Answered && c.HandledAt == null
                && c.StartedAt >= since && c.ClientId != null && clients.Contains(c.ClientId.Value))
            .OrderByDescending(c => c.StartedAt)
            .ToListAsync();

        // One item per client; the order shown is that client's lowest-numbered own order, because
        // mine is sorted by Id.
        return calls.GroupBy(c => c.ClientId!.Value).Select(g =>
        {
            var latest = g.First();
            var order = mine.First(o => o.ClientId == g.Key);
            return new BriefItem(BriefKind.MissedCall,
                $"№ {order.Id} {PersonNames.Short(order.Client?.Name ?? "")} — звонил(а) {latest.StartedAt:dd.MM}, не перезвонили",
                $"пропущенный в {latest.StartedAt:HH:mm}" + (g.Count() > 1 ? $" · {g.Count()} раза" : ""),
                order.Id, latest.Number, order.Client?.Name);
        }).ToList();
    }

    /// <summary>
    /// With no car and no client the trailing space is trimmed, leaving only "№ 42".
    /// </summary>
    private static string Name(WorkOrder order)
        => $"№ {order.Id} {order.Car?.Title ?? order.Client?.Name ?? ""}".TrimEnd();

    private static string PayText(WorkOrder order)
    {
        // Zero or a negative balance counts as paid.
        var due = order.Total - order.PaidTotal;
        if (due <= 0)
            return "оплачен";
        return "к оплате " + Money.FormatRub(due) + " · " + (order.PaidTotal > 0 ? "оплачен частично" : "не оплачен");
    }

    /// <summary>
    /// Russian plural by the last digits: 1 and 21 give "позиция", 2 to 4 and 22 give "позиции",
    /// and 11 to 14 and 5 to 20 give "позиций".
    /// </summary>
    private static string Positions(int count)
    {
        var mod10 = count % 10;
        var mod100 = count % 100;
        if (mod10 == 1 && mod100 != 11)
            return $"{count} позиция";
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14))
            return $"{count} позиции";
        return $"{count} позиций";
    }

    internal static string NameWithClient(WorkOrder order)
        => Name(order) + (order.Client is { } c ? ", " + PersonNames.Short(c.Name) : "");
}
