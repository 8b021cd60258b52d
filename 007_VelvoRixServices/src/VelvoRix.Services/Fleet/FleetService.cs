/*
 * Keeps fleet contracts with deferred payment: their list with debts, the fleet's cars, non-cash
 * payments and how those payments are spread over the contract's work orders. Where contracts may
 * be changed comes from FleetRules, and every changing method checks the user's right through the
 * session before anything else. ListAsync gathers contracts, orders, payments and car counts in a
 * few queries and assembles one row per contract in memory. PayAsync and CancelPaymentAsync each
 * run inside one transaction: a receipt is stored first and PayDebtsAsync then lays the client's
 * balance onto closed, unpaid orders, oldest first. Car import parses a spreadsheet, matches makes
 * and models against the catalog and saves each car through CarService, collecting per-row
 * problems instead of stopping.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Reports;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Fleet;

/// <summary>
/// Договоры автопарков с отсрочкой оплаты — вкладка «Автопарки и договоры»: список с долгами,
/// машины парка, оплаты по безналу. Сколько должны — считает <see cref="FleetRules"/>.
/// Менять договоры можно только на компьютере, где они ведутся (<see cref="PlaceAsync"/>).
/// </summary>
public sealed class FleetService
{
    /// <summary>
    /// Factory only: each method creates its own short-lived context and disposes it before
    /// returning, so no tracked entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> db;

    /// <summary>Место ведения, действующий договор клиента, долг.</summary>
    private readonly FleetRules rules;

    /// <summary>Настройки «Автопарков».</summary>
    private readonly SettingsService settings;

    /// <summary>Машины парка договора.</summary>
    private readonly CarService cars;

    /// <summary>Марки/модели для разбора файла машин.</summary>
    private readonly CarCatalogService catalog;

    /// <summary>Другие компьютеры базы — для выбора, где ведут договоры.</summary>
    private readonly BaseStateService baseState;

    /// <summary>Открыто ли здесь «Автопарки».</summary>
    private readonly LicenseGate license;
    /// <summary>
    /// Source of permission checks (Demand), of the employee id stamped on cancelled payments, and
    /// of IsOfficePc for the payment-place rule.
    /// </summary>
    private readonly UserSession session;

    /// <summary>«Здешний» компьютер.</summary>
    private readonly ThisPc pc;

    /// <summary>
    /// Every "today", due-date comparison and payment timestamp in this class comes from here, not
    /// from the system clock.
    /// </summary>
    private readonly IClock clock;

    public FleetService(IDbContextFactory<AppDbContext> dbFactory, FleetRules rules, SettingsService settings,
        CarService cars, CarCatalogService catalog, BaseStateService baseState,
        LicenseGate license, UserSession session, ThisPc pc, IClock clock)
    {
        this.db = dbFactory;
        this.rules = rules;
        this.settings = settings;
        this.cars = cars;
        this.catalog = catalog;
        this.baseState = baseState;
        this.license = license;
        this.session = session;
        this.pc = pc;
        this.clock = clock;
    }

    /// <summary>Максимальная отсрочка, дней.</summary>
    public const int MaxPaymentDays = 365;

    /// <summary>Настройки «Автопарков».</summary>
    public Task<FleetSettings> GetSettingsAsync() => rules.SettingsAsync();

    /// <summary>На каком компьютере ведут и что отсюда можно.</summary>
    public Task<FleetPlace> PlaceAsync() => rules.PlaceAsync();

    /// <summary>Имя этого компьютера.</summary>
    public string ThisPcName => pc.Name;

    /// <summary>
    /// Варианты для выбора «На каком компьютере ведут»: этот ПК, другие компьютеры базы и уже сохранённый.
    /// </summary>
    public async Task<List<string>> PcChoicesAsync()
    {
        // Distinct keeps the first of case-insensitive duplicates, so this PC always stays at the
        // top and a saved name equal to it up to case is not listed twice.
        var s = await GetSettingsAsync();
        var names = new List<string> { pc.Name };
        names.AddRange(await baseState.OtherPcsAsync());
        if (s.Pc is { } saved) names.Add(saved);
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Записать настройки «Автопарков». Менять их можно только там, где ведутся договоры.
    /// </summary>
    public async Task SaveSettingsAsync(FleetSettings value)
    {
        // The right is checked before the place, so a user without it is refused the same way on
        // every computer.
        session.Demand("менять настройки дополнения");

        // Менять настройки может только компьютер, где ведутся договоры.
        var s = await GetSettingsAsync();
        var place = rules.Place(s);
        if (!place.Here)
            throw new ServiceException($"Настройки «Автопарков» меняются на компьютере «{place.Pc}». " +
                "Работаете теперь здесь — «Перенести на этот компьютер».");

        // A blank name is stored as null and any other is trimmed; the local pc shadows the field,
        // which is why the settings field is reached through this.
        var pc = string.IsNullOrWhiteSpace(value.Pc) ? null : value.Pc.Trim();
        // The whole record is written as JSON under one key, replacing what was stored; only Pc is
        // normalised on the way.
        await this.settings.SetAsync("Fleet.Settings",
            System.Text.Json.JsonSerializer.Serialize(value with { Pc = pc }));
    }

    /// <summary>
    /// Перенести ведение договоров на этот компьютер.
    /// </summary>
    public async Task MoveHereAsync()
    {
        // No place check here: this is the one way to take over keeping contracts when the saved
        // computer is elsewhere, so only the right is demanded.
        session.Demand("менять настройки дополнения");
        // Only Pc is replaced in the stored settings, with FleetSettings.Default passed alongside;
        // other fields keep their values.
        await this.settings.UpdateJsonAsync("Fleet.Settings", FleetSettings.Default,
            s => s with { Pc = pc.Name }, null);
    }

    /// <summary>Можно ли открыть и менять договоры автопарков здесь.</summary>
    private async Task DemandHereAsync(string what)
    {
        // what opens the message, so callers pass a phrase that reads as the start of a sentence.
        var place = await rules.PlaceAsync();
        if (!place.Here)
            throw new ServiceException($"{what} — на компьютере «{place.Pc}»: там ведутся договоры автопарков " +
                                        "(Настройки → «Дополнения» → «Автопарки и договоры»).");
    }

    /// <summary>Список договоров с долгами на сегодня.</summary>
    /// <param name="search">Подстрока по организации, № договора, ИНН.</param>
    /// <param name="closedToo">Показать и закрытые.</param>
    public async Task<List<ContractRow>> ListAsync(string? search = null, bool closedToo = false,
        DateTime? from = null, DateTime? to = null)
    {
        // Contracts are filtered by search in memory after loading, because the normalised
        // combined key is built in C#, not in SQL.
        await using var db = await this.db.CreateDbContextAsync();

        var contracts = await db.FleetContracts.AsNoTracking()
            .Include(c => c.Client)
            .Where(c => closedToo || c.IsActive)
            .ToListAsync();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The query and each contract's client name, number and INN go through the same
            // normaliser, so a substring of the combined key is a match.
            var key = SearchNormalizer.QueryKey(search);
            contracts = contracts.Where(c => SearchNormalizer.Combine(c.Client.Name, c.Number, c.Client.Inn).Contains(key)).ToList();
        }

        // The contract and client id lists feed the Contains filters of the queries below;
        // clientIds is distinct because one client can have several contracts when closed ones are
        // shown.
        var ids = contracts.Select(c => c.Id).ToList();
        var clientIds = contracts.Select(c => c.ClientId).Distinct().ToList();
        // Period turns an inclusive date range into a half-open [start, end) used for both order
        // dates and payment dates.
        var (start, end) = Period(from, to);

        // Наряды этих договоров.
        var orders = await db.WorkOrders.AsNoTracking()
            .Where(o => o.ContractId != null && ids.Contains(o.ContractId.Value))
            .Select(o => new { ContractId = o.ContractId.Value, o.Status, o.Total, o.PaidTotal, o.ClosedAt, o.Date })
            .ToListAsync();

        // Входящие за период: без наряда или по нарядам с договором.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => clientIds.Contains(p.ClientId) && !p.IsCanceled && p.Kind != PaymentKind.AdvanceOffset
                        && p.Date >= start && p.Date < end
                        && (p.WorkOrderId == null || p.WorkOrder!.ContractId != null))
            .Select(p => new { p.ClientId, p.WorkOrderId, ContractId = p.WorkOrder != null ? p.WorkOrder.ContractId : null, p.Amount })
            .ToListAsync();

        // Аванс клиента: всё, кроме оплат и возвратов в нарядах; разнесённое по нарядам — в минус.
        var advances = (await db.Payments.AsNoTracking()
                .Where(p => clientIds.Contains(p.ClientId) && !p.IsCanceled
                            && p.Kind != PaymentKind.Order && p.Kind != PaymentKind.Refund)
                .Select(p => new { p.ClientId, p.Kind, p.Amount })
                .ToListAsync())
            .GroupBy(p => p.ClientId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Kind == PaymentKind.AdvanceOffset ? -p.Amount : p.Amount));

        // Машины парка — у клиента, без удалённых.
        var carOwners = await db.CarOwnerships.AsNoTracking()
            .Where(o => clientIds.Contains(o.ClientId) && o.To == null && !o.Car!.IsDeleted)
            .GroupBy(o => o.ClientId)
            .Select(g => new { ClientId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.ClientId, g => g.Count);

        // Taken once so that every row in the list is measured against the same day.
        var today = clock.Now.Date;

        var rows = new List<ContractRow>();
        foreach (var contract in contracts)
        {
            // Debt counts only closed orders with an unpaid remainder; orders still in work are
            // counted separately and do not add to it.
            var own = orders.Where(o => o.ContractId == contract.Id).ToList();
            var openOwn = own.Where(o => o.Status == WorkOrderStatus.Closed && o.Total > o.PaidTotal).ToList();
            // An order is overdue when its due date is before today; the ClosedAt ?? today
            // fallback only supplies a date when ClosedAt is empty.
            var dates = openOwn.Where(o => FleetRules.DueDate(o.ClosedAt ?? today, contract.PaymentDays) < today).ToList();
            // Days late is the worst single order: for example, due dates 10 and 3 days back give
            // 10; no overdue orders gives 0.
            var daysLate = dates.Count == 0 ? 0 : dates.Max(o => (today - FleetRules.DueDate(o.ClosedAt ?? today, contract.PaymentDays)).Days);

            // Debt and overdue ignore the period filter; only Total, Paid and Received below
            // depend on from and to.
            rows.Add(new ContractRow(contract, contract.Client.Name,
                openOwn.Sum(o => o.Total - o.PaidTotal),
                dates.Sum(o => o.Total - o.PaidTotal),
                daysLate,
                carOwners.GetValueOrDefault(contract.ClientId),
                own.Count(o => o.Status != WorkOrderStatus.Closed))
            {
                Total = own.Where(o => o.Date >= start && o.Date < end).Sum(o => o.Total),
                Paid = own.Where(o => o.Date >= start && o.Date < end).Sum(o => o.PaidTotal),
                Received = payments.Where(p => p.ClientId == contract.ClientId && (p.WorkOrderId == null || p.ContractId == contract.Id)).Sum(p => p.Amount),
                Rest = own.Sum(o => Math.Max(0, o.Total - o.PaidTotal)),
                Advance = Math.Max(0, advances.GetValueOrDefault(contract.ClientId)),
            });
        }

        // Largest overdue first, then largest debt, then client name in the current culture,
        // ignoring case.
        return rows.OrderByDescending(r => r.Overdue).ThenByDescending(r => r.Debt).ThenBy(r => r.Client, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Один договор. Для формы редактирования.</summary>
    public async Task<FleetContract> GetAsync(int id)
    {
        await using var db = await this.db.CreateDbContextAsync();
        // Loaded without tracking, so the form gets a detached copy; changes reach the database
        // only through SaveAsync.
        var contract = await db.FleetContracts.AsNoTracking().Include(c => c.Client).FirstOrDefaultAsync(c => c.Id == id);
        return contract ?? throw new ServiceException("Договор не найден.");
    }

    /// <summary>Действующий договор клиента.</summary>
    public async Task<FleetContract?> ContractOfAsync(int clientId)
    {
        await using var db = await this.db.CreateDbContextAsync();
        return await rules.ContractAsync(db, clientId);
    }

    /// <summary>
    /// Договор для наряда: тот, по которому наряд заведён, иначе действующий договор клиента;
    /// вместе с долгом по нему. Договора нет — null.
    /// </summary>
    public async Task<(FleetContract Contract, long Debt)?> ForOrderAsync(int orderId, int clientId)
    {
        await using var db = await this.db.CreateDbContextAsync();

        // Order id 0 means an order not yet saved, so the client's active contract is used; an id
        // that belongs to another client also yields null and falls back the same way.
        var id = orderId == 0
            ? null
            : await db.WorkOrders.Where(o => o.Id == orderId && o.ClientId == clientId).Select(o => o.ContractId).FirstOrDefaultAsync();
        // An order's own contract wins even when it is no longer active, so an old order stays
        // tied to the contract it was opened under.
        var contract = id is { } cid
            ? await db.FleetContracts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cid)
            : await rules.ContractAsync(db, clientId);

        if (contract == null) return null;
        // The debt is computed on the same context as the contract lookup.
        return (contract, await FleetRules.DebtAsync(db, contract.Id));
    }

    /// <summary>
    /// Сохранить договор.
    /// У клиента один действующий — закрыть старый (снять «Действует»), тогда открыть новый.
    /// Действующему договору достаются открытые наряды клиента с машиной, заведённые без договора.
    /// </summary>
    public async Task<FleetContract> SaveAsync(ContractData data)
    {
        // Checks run in order right, licence module, place; all of them come before any input is
        // validated or the database is opened.
        session.Demand("менять договоры");
        license.DemandModule("fleet");
        await DemandHereAsync("Договоры автопарков ведутся");

        var number = data.Number?.Trim();
        if (string.IsNullOrEmpty(number))
            throw new ServiceException("Укажите номер договора.");

        // A pattern test on DebtLimit lets a null limit through; only a negative value is refused.
        if (data.PaymentDays is < 0 or > MaxPaymentDays)
            throw new ServiceException($"Отсрочка — от 0 до {MaxPaymentDays} дней.");
        if (data.DebtLimit is < 0)
            throw new ServiceException("Лимит долга не может быть меньше нуля.");

        await using var db = await this.db.CreateDbContextAsync();

        var client = await db.Clients.FindAsync(data.ClientId) ?? throw new ServiceException("Выберите организацию.");
        if (client.Type != ClientType.Company)
            throw new ServiceException($"«{client.Name}» — частное лицо. Договор автопарка заключается с организацией или ИП: поменяйте тип клиента в его карточке.");

        // The contract being edited is excluded by id, so re-saving the current active contract is
        // not mistaken for a second one.
        if (data.IsActive && await db.FleetContracts.AnyAsync(c => c.ClientId == data.ClientId && c.IsActive && c.Id != data.Id))
            throw new ServiceException($"У «{client.Name}» уже есть действующий договор. Сначала закройте его (снимите «Действует»).");

        // Id 0 adds a new entity; otherwise the tracked row is loaded, so the field assignments
        // below become an update.
        var contract = data.Id == 0 ? db.FleetContracts.Add(new FleetContract()).Entity : await db.FleetContracts.FindAsync(data.Id) ?? throw new ServiceException("Договор не найден.");
        // The version the form loaded is handed over before any field changes.
        db.ExpectVersion(contract, data.Version);

        // Moving a contract to another client is blocked once any order refers to it, closed or
        // not; a new contract has no orders, so the check is skipped for it.
        if (data.Id != 0 && contract.ClientId != data.ClientId && await db.WorkOrders.AnyAsync(o => o.ContractId == contract.Id))
            throw new ServiceException("По договору уже есть наряды — организацию в нём не поменять. Заключите новый договор.");

        contract.ClientId = client.Id;
        contract.Number = number;
        // Only the day is kept, so a time picked up by the form does not shift the contract date.
        contract.Date = data.Date.Date;
        contract.PaymentDays = data.PaymentDays;
        contract.DebtLimit = data.DebtLimit;
        contract.IsActive = data.IsActive;
        contract.Comment = string.IsNullOrWhiteSpace(data.Comment) ? null : data.Comment.Trim();

        // This first save gives a new contract its Id, which the order reassignment below needs.
        await db.SaveChangesAsync();

        // Открытые наряды клиента с машиной, но без договора — на действующий договор.
        if (contract.IsActive)
        {
            // Only open orders with a car and no contract move over; closed orders and orders
            // without a car stay as they are.
            foreach (var order in await db.WorkOrders
                         .Where(o => o.ClientId == client.Id && o.Status != WorkOrderStatus.Closed && o.ContractId == null && o.CarId != null)
                         .ToListAsync())
                order.ContractId = contract.Id;

            await db.SaveChangesAsync();
        }

        return contract;
    }

    /// <summary>Машины парка этого договора — список у клиента, клиент один на договор.</summary>
    public async Task<List<Car>> CarsAsync(int contractId)
    {
        await using var db = await this.db.CreateDbContextAsync();
        // The fleet is the client's car list, not something stored on the contract, so two
        // contracts of one client show the same cars.
        var clientId = await ClientOfAsync(db, contractId);

        var owned = await db.CarOwnerships.AsNoTracking()
            .Where(o => o.ClientId == clientId && o.To == null)
            .Select(o => o.Car!)
            .ToListAsync();

        // A car without a plate is sorted under "~" so the comparer always gets a value; ties go
        // by make.
        return owned
            .OrderBy(c => c.PlateNumber ?? "~", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Make)
            .ToList();
    }

    /// <summary>
    /// Добавить машину в парк договора — в карточку клиента.
    /// </summary>
    public async Task<Car> AddCarAsync(int contractId, CarData data)
    {
        session.Demand("менять список машин парка");
        await DemandHereAsync("Список машин парка ведётся");

        int clientId;
        // The lookup context is closed before saving because CarService.SaveAsync is called
        // without it.
        await using (var db = await this.db.CreateDbContextAsync())
            clientId = await ClientOfAsync(db, contractId);

        // Id is forced to 0 so this always adds a car, even if the form data carried an id.
        return await cars.SaveAsync(data with { Id = 0 }, clientId, true);
    }

    /// <summary>
    /// Убрать машину из парка: владение закрывается сегодняшним днём.
    /// Нельзя, пока с ней есть наряды в работе.
    /// </summary>
    public async Task RemoveCarAsync(int contractId, int carId)
    {
        session.Demand("менять список машин парка");
        await DemandHereAsync("Список машин парка ведётся");

        await using var db = await this.db.CreateDbContextAsync();
        var clientId = await ClientOfAsync(db, contractId);

        // Only open orders of this client block removal; closed orders and orders of other owners
        // do not.
        var inWork = await db.WorkOrders
            .Where(o => o.CarId == carId && o.ClientId == clientId && o.Status != WorkOrderStatus.Closed)
            .Select(o => o.Id).ToListAsync();

        // The message lists every blocking order, for example "№ 12, № 15".
        if (inWork.Count > 0)
            throw new ServiceException($"Машина — в нарядах в работе: {string.Join(", ", inWork.Select(n => $"№ {n}"))}. Сначала проведите или удалите их.");

        var transfer = await db.CarOwnerships
            .FirstOrDefaultAsync(o => o.CarId == carId && o.ClientId == clientId && o.To == null)
            ?? throw new ServiceException("Этой машины нет в списке парка.");

        // Ownership is closed rather than deleted: the car and its history stay, and it drops out
        // of the fleet because lists read only ownerships with an empty end date.
        transfer.To = clock.Now.Date;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Projecting to int? makes a missing contract come back as null rather than 0, so it raises
    /// "not found" instead of returning a client id of 0.
    /// </summary>
    private static async Task<int> ClientOfAsync(AppDbContext db, int contractId) =>
        await db.FleetContracts.Where(c => c.Id == contractId).Select(c => (int?)c.ClientId).FirstOrDefaultAsync()
        ?? throw new ServiceException("Договор не найден.");

    /// <summary>Период с концом включительно; без границ — сколько есть.</summary>
    internal static (DateTime Start, DateTime End) Period(DateTime? from, DateTime? to) =>
        (from?.Date ?? DateTime.MinValue, to is { } t ? t.Date.AddDays(1) : DateTime.MaxValue);

    /// <summary>Наряды по договору за период: <see cref="ContractOrderRow"/>.</summary>
    public async Task<List<ContractOrderRow>> OrdersAsync(int contractId, DateTime? from = null, DateTime? to = null)
    {
        var (start, end) = Period(from, to);

        await using var db = await this.db.CreateDbContextAsync();

        var contract = await db.FleetContracts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId)
            ?? throw new ServiceException("Договор не найден.");

        var today = clock.Now.Date;

        // Orders are filtered by their own Date, not by closing date; newest first, and the higher
        // id first on the same date.
        var orders = await db.WorkOrders.AsNoTracking().Include(o => o.Car)
            .Where(o => o.ContractId == contractId && o.Date >= start && o.Date < end)
            .OrderByDescending(o => o.Date).ThenByDescending(o => o.Id)
            .ToListAsync();

        // A due date exists only for orders with ClosedAt; today is passed along with each row.
        return orders.Select(o => new ContractOrderRow(
            o.Id, o.Date, o.Car?.Title, o.Status, o.ClosedAt, o.Total, o.PaidTotal,
            o.ClosedAt is { } c ? FleetRules.DueDate(c, contract.PaymentDays) : null,
            o.DocNumber, o.DocDate, o.FleetDocumentId, today)).ToList();
    }

    /// <summary>
    /// Деньги клиента по договору за период: без наряда или по нарядам этого договора —
    /// <see cref="ContractPaymentRow"/>.
    /// </summary>
    public async Task<List<ContractPaymentRow>> PaymentsAsync(int contractId, DateTime? from = null, DateTime? to = null)
    {
        var (start, end) = Period(from, to);

        await using var db = await this.db.CreateDbContextAsync();
        var clientId = await ClientOfAsync(db, contractId);

        // Cancelled payments are not filtered out; they stay in the list and carry IsCanceled so
        // the row can show them as such.
        var payments = await db.Payments.AsNoTracking().Include(p => p.CashAccount)
            .Where(p => p.ClientId == clientId
                        && (p.WorkOrderId == null || p.WorkOrder!.ContractId == contractId)
                        && p.Date >= start && p.Date < end)
            .ToListAsync();

        // Новые сверху; в один момент поступление — раньше своих оплат.
        return payments.OrderByDescending(p => p.Date).ThenBy(p => p.Kind == PaymentKind.Advance ? 0 : 1).ThenBy(p => p.Id)
            .Select(p => new ContractPaymentRow(p.Id, p.Date, p.WorkOrderId, p.CashCaption, p.Amount, p.Comment, p.IsCanceled)
            {
                IsReceipt = p.Kind == PaymentKind.Advance,
                What = p.Kind switch
                {
                    PaymentKind.Advance => "Поступление по безналу",
                    PaymentKind.AdvanceOffset => $"→ в наряд № {p.WorkOrderId}",
                    PaymentKind.AdvanceRefund => "Возврат",
                    PaymentKind.Refund => $"Возврат оплаты в наряде № {p.WorkOrderId}",
                    _ => $"Оплата в наряде № {p.WorkOrderId}",
                }
            }).ToList();
    }

    /// <summary>
    /// Оплата договора по безналу: поступление ложится на неоплаченные наряды договора,
    /// остаток — аванс клиента.
    /// </summary>
    public async Task<FleetPayResult> PayAsync(int contractId, long amount, int cashAccountId, DateTime date, string? document)
    {
        session.Demand("принимать оплату");
        // On a non-office PC this check passes at once; on an office PC it demands the place where
        // contracts are kept.
        await DemandHereOrReceptionAsync();

        if (amount <= 0) throw new ServiceException("Сумма оплаты должна быть больше нуля.");
        // Only the day is compared, so any time today is allowed and tomorrow is refused.
        if (date.Date > clock.Now.Date) throw new ServiceException("Дата оплаты не может быть позже сегодняшней.");

        await using var db = await this.db.CreateDbContextAsync();
        // Receipt, offsets and order totals are committed together; an exception before
        // CommitAsync leaves none of them in the database.
        await using var transaction = await db.BeginWorkAsync(); // поступление и оплаты нарядов — вместе

        var contract = await db.FleetContracts.Include(c => c.Client).FirstOrDefaultAsync(c => c.Id == contractId)
            ?? throw new ServiceException("Договор не найден.");

        var account = await db.CashAccounts.FindAsync(cashAccountId);
        if (account is null || !account.IsActive) throw new ServiceException("Выберите кассу — обычно «Расчётный счёт».");

        // Here order is the payment document number, trimmed, or null when blank.
        var order = string.IsNullOrWhiteSpace(document) ? null : document.Trim();
        // Today's payment gets the current time; a back-dated one gets noon of its day.
        var when = date.Date == clock.Now.Date ? clock.Now : date.Date.AddHours(12);

        // With a document the comment reads "Платёжное поручение № <number> от <date>, договор №
        // <contract>"; without one it opens with "Оплата по безналу".
        var comment = (order is null ? "Оплата по безналу" : $"Платёжное поручение № {order} от {date:dd.MM.yyyy}") + ", договор № " + contract.Number;

        var receipt = db.Payments.Add(new Payment
        {
            Date = when,
            Kind = PaymentKind.Advance,
            ClientId = contract.ClientId,
            CashAccountId = cashAccountId,
            Amount = amount,
            Comment = comment,
        }).Entity;
        // Saved before spreading so the receipt has an Id that each offset stores in ReceiptId;
        // CancelPaymentAsync finds them by it.
        await db.SaveChangesAsync();

        var (toOrders, touched) = await PayDebtsAsync(db, contract, when, order is null ? "по безналу" : $"по п/п № {order} от {date:dd.MM.yyyy}", receipt.Id);

        // Что не легло на долги — аванс клиента.
        var prepaid = Math.Max(0, await PaymentService.BalanceAsync(db, contract.ClientId));

        await transaction.CommitAsync();

        return new FleetPayResult(toOrders, touched, prepaid);
    }

    /// <summary>
    /// Удалить платёжку по договору: её саму и оплаты, что она разнесла по нарядам.
    /// Если её деньги уже потрачены — отказ.
    /// </summary>
    public async Task CancelPaymentAsync(int paymentId, string? reason)
    {
        session.Demand("удалять оплату");
        await DemandHereOrReceptionAsync();

        var why = reason?.Trim();
        // A blank or whitespace reason is refused; the trimmed text is what gets stored.
        if (string.IsNullOrEmpty(why))
            throw new ServiceException("Укажите причину удаления — она попадёт в журнал денег.");

        await using var db = await this.db.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync(); // всё вместе либо ничего

        var payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == paymentId)
            ?? throw new ServiceException("Оплата не найдена.");

        if (payment.IsCanceled) throw new ServiceException("Оплата уже удалена.");

        // Здесь — только платёжки. Оплата наряда решается там, где наряд:
        // иначе её закрыли бы из контекста договора, минуя проверки наряда.
        if (payment.Kind != PaymentKind.Advance)
            throw new ServiceException(payment.WorkOrderId is { } n
                ? $"Это оплата наряда № {n} — её удаляют в наряде, на вкладке «Оплаты»."
                : "Удалить здесь можно только платёжку.");

        var now = clock.Now;
        // Only live offsets made from this receipt are cancelled; offsets already cancelled keep
        // their original reason.
        var laid = await db.Payments.Where(p => p.ReceiptId == payment.Id && p.Kind == PaymentKind.AdvanceOffset && !p.IsCanceled).ToListAsync();
        foreach (var credit in laid)
        {
            credit.IsCanceled = true;
            credit.CancelReason = "удалена платёжка: " + why;
            credit.CanceledAt = now;
            credit.CanceledById = session.EmployeeId;
        }
        // Saved before the balance is read so that the cancelled offsets are part of what
        // BalanceAsync sees.
        await db.SaveChangesAsync();

        // Если после снятия её оплат на балансе меньше суммы платёжки — её деньги уже
        // потрачены. Снятое выше откатит транзакция.
        var left = await PaymentService.BalanceAsync(db, payment.ClientId);
        // For example, a 10000 receipt whose 7000 of offsets were just cancelled but whose money
        // was also spent on other orders, leaving a balance of 6000, is refused.
        if (left < payment.Amount)
            throw new ServiceException("Деньги этой платёжки уже легли на наряды при их проведении. " +
                                        "Сначала удалите эти оплаты в нарядах (вкладка «Оплаты»), потом платёжку.");

        payment.IsCanceled = true;
        payment.CancelReason = why;
        payment.CanceledAt = now;
        payment.CanceledById = session.EmployeeId;

        // Итоги нарядов — тот же код, что и по ним самим.
        foreach (var orderId in laid.Select(p => p.WorkOrderId!.Value).Distinct())
            if (await db.WorkOrders.FindAsync(orderId) is { } order)
                order.PaidTotal = await WorkOrderService.PaidAsync(db, orderId);

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Разнести аванс клиента по проведённым неоплаченным нарядам договора — от старых к новым.
    /// </summary>
    internal static async Task<(long Paid, int Orders)> PayDebtsAsync(AppDbContext db, FleetContract contract, DateTime when, string from, int? receiptId = null)
    {
        // Starts from the client's whole balance, not just a new receipt, so earlier unspent
        // advance is laid onto orders too.
        var balance = await PaymentService.BalanceAsync(db, contract.ClientId);
        var paid = 0L;
        var touched = 0;

        // Oldest closing first, id breaking ties, so debts are paid in the order they arose.
        var orders = await db.WorkOrders
            .Where(o => o.ContractId == contract.Id && o.Status == WorkOrderStatus.Closed && o.Total > o.PaidTotal)
            .OrderBy(o => o.ClosedAt).ThenBy(o => o.Id)
            .ToListAsync();

        foreach (var order in orders)
        {
            // Stops once the balance is used up, so later orders are not even reloaded.
            if (balance <= 0) break;

            // PaidTotal is refreshed from stored payments before use, so a stale column cannot
            // make the order look more or less unpaid.
            order.PaidTotal = await WorkOrderService.PaidAsync(db, order.Id);
            // For example, a balance of 10000 and orders owing 6000 and 7000 give offsets of 6000
            // and 4000, leaving the balance at 0 with 2 orders touched.
            var pay = Math.Min(balance, order.Total - order.PaidTotal);
            // An order that turns out to be fully paid after the refresh gets no payment and does
            // not count as touched.
            if (pay <= 0) continue;

            db.Payments.Add(new Payment
            {
                Date = when,
                Kind = PaymentKind.AdvanceOffset,
                ClientId = contract.ClientId,
                WorkOrderId = order.Id,
                Amount = pay,
                // Основание — из поступления: «Оплата по п/п …, договор № …».
                Comment = "Оплата " + from + ", договор № " + contract.Number,
                ReceiptId = receiptId,
            });

            order.PaidTotal += pay;
            balance -= pay;
            paid += pay;
            touched++;
        }

        // One save for all offsets and order totals; within PayAsync it still belongs to the
        // caller's transaction.
        await db.SaveChangesAsync();
        return (paid, touched);
    }

    /// <summary>
    /// Шаблон реестра машин для организации договора.
    /// </summary>
    public async Task SaveTemplateAsync(int contractId, string path)
    {
        string client;
        // The database is needed only for the client name; the context is closed before the file
        // is written.
        await using (var db = await this.db.CreateDbContextAsync())
            client = await db.FleetContracts.Where(c => c.Id == contractId).Select(c => c.Client.Name).FirstOrDefaultAsync()
                ?? throw new ServiceException("Договор не найден.");

        // Only IOException becomes a user message; other exceptions from writing pass through
        // unchanged.
        try { XlsxWriter.Save(FleetCarsFile.Template(client), path); }
        catch (IOException ex) { throw new ServiceException("Шаблон не сохранился: " + ex.Message); }
    }

    /// <summary>
    /// Перенести машины из заполненного файла в парк договора.
    /// Одинаковый номер или VIN — машина уже есть: остается та, что есть.
    /// </summary>
    public async Task<FleetCarImport> ImportCarsAsync(int contractId, string path)
    {
        session.Demand("менять список машин парка");
        await DemandHereAsync("Список машин парка ведётся");

        int clientId;
        await using (var db = await this.db.CreateDbContextAsync())
            clientId = await ClientOfAsync(db, contractId);

        var problems = new List<string>();
        // The parser adds its own problems to the same list, so the result joins file-level and
        // row-level messages.
        var rows = FleetCarsFile.Parse(ExcelSheets.Read(path), problems);
        // A file that parses to no rows is refused outright; rows the checks below reject only add
        // problems.
        if (rows.Count == 0) throw new ServiceException("В файле под заголовками нет ни одной машины.");

        var makes = await catalog.ListMakesAsync(null, false);
        var makeNames = makes.Select(m => m.Name).ToList();
        // Модели — по марке.
        var models = (await catalog.ListAllModelsAsync(false)).ToLookup(m => m.CarMakeId, m => m.Name);

        // Duplicates are checked against the current fleet plus cars added during this run,
        // through the sets kept by Remember.
        var existing = await CarsAsync(contractId);
        var plates = existing.Select(c => SearchNormalizer.Key(c.PlateNumber)).Where(k => k.Length > 0).ToHashSet();
        var vins = existing.Select(c => SearchNormalizer.Key(c.Vin)).Where(k => k.Length > 0).ToHashSet();

        var added = 0;
        var there = 0;

        foreach (var row in rows)
        {
            var (make, model) = MakeAndModel(row, makeNames);

            // Rows without a make, or without both plate and VIN, are reported and skipped; the
            // rest of the file still goes on.
            if (string.IsNullOrWhiteSpace(make)) { problems.Add($"{row.Where}: нет марки."); continue; }
            if (string.IsNullOrWhiteSpace(row.Plate) && string.IsNullOrWhiteSpace(row.Vin))
            { problems.Add($"{row.Where}: нет ни госномера, ни VIN."); continue; }

            // Номер или VIN уже в парке — машина уже есть.
            if (Has(plates, row.Plate) || Has(vins, row.Vin)) { there++; continue; }

            // Марка из каталога — модель приводится к каталогу этой марки.
            var exact = makes.FirstOrDefault(m => m.Name == make);
            // The model is matched only when the make equals a catalog name exactly; otherwise the
            // typed model is kept as written.
            if (exact is not null && Pick(models[exact.Id], model) is { } typed) model = typed;

            // An unreadable year does not stop the row: the car is added without a year and a
            // problem is noted.
            if (row.YearText is not null && row.Year is null)
                problems.Add($"{row.Where}: год «{row.YearText}» не понят — машина добавлена без года.");

            try
            {
                // Each car is saved on its own, so cars added before a failing row stay added.
                var saved = await cars.SaveAsync(new CarData(0, make, model, row.Year, row.Plate, row.Vin, row.Color, null, row.Comment),
                    clientId, true);

                // The saved values are remembered, so a later row in the same file with the same
                // plate or VIN counts as already there.
                Remember(plates, saved.PlateNumber);
                Remember(vins, saved.Vin);
                added++;
            }
            catch (CarBelongsToAnotherClientException ex)
            { problems.Add($"{row.Where}: эта машина есть у клиента «{ex.OwnerName}». Если она перешла в парк — откройте её карточку и смените владельца."); }
            catch (ServiceException ex)
            { problems.Add($"{row.Where}: {ex.Message}"); }
        }

        return new FleetCarImport(added, there, problems);
    }

    /// Марка и модель строки: свои колонки, а если нет — из «Марка и модель» по каталогу.
    private static (string? Make, string? Model) MakeAndModel(FleetCarRow row, List<string> makes)
    {
        // A filled Make column wins: it goes through catalog matching and falls back to the
        // trimmed text; an empty model becomes null.
        if (!string.IsNullOrWhiteSpace(row.Make))
            return (Pick(makes, row.Make) ?? row.Make.Trim(),
                string.IsNullOrWhiteSpace(row.Model) ? null : row.Model.Trim());

        // With no make in either column the make comes back null, which the import reports as a
        // missing make.
        if (string.IsNullOrWhiteSpace(row.MakeModel)) return (null, row.Model);

        var parts = row.MakeModel.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Longest exact prefix first, at most three words: for "A B C D" it tries "A B C", then "A
        // B", then "A"; the first catalog hit is the make and the rest is the model.
        for (var i = Math.Min(3, parts.Length); i >= 1; i--)
        {
            if (NameMatcher.Exact(makes, string.Join(" ", parts[..i])) is { } m)
                return (m, i < parts.Length ? string.Join(" ", parts[i..]) : row.Model);
        }
        // Without an exact hit the first word is matched loosely or kept as is, and the remaining
        // words form the model.
        return (Pick(makes, parts[0]) ?? parts[0], parts.Length > 1 ? string.Join(" ", parts[1..]) : row.Model);
    }

    /// <summary>
    /// Имя из списка: точное совпадение, иначе единственное близкое (оценка не больше 2).
    /// Нет такого — null.
    /// </summary>
    private static string? Pick(IEnumerable<string> names, string typed)
    {
        var list = names.Distinct().ToList();
        if (NameMatcher.Exact(list, typed) is { } exact) return exact;
        // Score may be null, and null scores are dropped along with any above 2.
        var near = list.Select(n => (N: n, S: NameMatcher.Score(n, typed))).Where(x => x.S is { } s && s <= 2).ToList();
        if (near.Count == 0) return null;
        var best = near.Min(x => x.S);
        // Only a unique best wins: scores A=1, B=2 give A, while A=1, B=1 give null because of the
        // tie.
        var top = near.Where(x => x.S == best).ToList();
        return top.Count == 1 ? top[0].N : null;
    }

    /// <summary>Оплаты по договорам принимают на приёмке и там, где ведутся договоры.</summary>
    private async Task DemandHereOrReceptionAsync()
    {
        // Only office PCs are tied to the place where contracts are kept; any other PC passes
        // without the check.
        if (!session.IsOfficePc) return;
        var place = await rules.PlaceAsync();
        if (!place.Here) throw new ServiceException($"Оплаты по договорам принимаются на компьютере «{place.Pc}» (там ведутся договоры) или на приёмке.");
    }

    public async Task<FleetCounters> CountersAsync()
    {
        // Uses ListAsync defaults: active contracts only, no search, unbounded period.
        var list = await ListAsync();
        return new FleetCounters(list.Count, list.Sum(r => r.Debt), list.Sum(r => r.Overdue));
    }

    /// <summary>Есть ли хоть один договор.</summary>
    public async Task<bool> AnyAsync()
    {
        await using var db = await this.db.CreateDbContextAsync();
        return await db.FleetContracts.AnyAsync();
    }

    /// <summary>
    /// An empty key is never a match, so rows with a blank plate are not treated as duplicates of
    /// each other.
    /// </summary>
    internal static bool Has(HashSet<string> keys, string? value)
    {
        var key = SearchNormalizer.Key(value);
        return key != null && key.Length > 0 && keys.Contains(key);
    }

    /// <summary>
    /// Empty keys are not stored, which keeps the sets consistent with Has.
    /// </summary>
    internal static void Remember(HashSet<string> keys, string? value)
    {
        var key = SearchNormalizer.Key(value);
        if (key != null && key.Length > 0) keys.Add(key);
    }
}
