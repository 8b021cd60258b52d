/*
 * Handles the whole life of car-repair work orders. It lists orders, with today's linked
 * appointment and parts-delivery state for open ones, and loads a full order. Saving an order runs
 * validation and the restricted-login rules, upserts work and part lines and their marking codes,
 * syncs stock reservations and recalculates totals. Closing writes reserved stock off into line
 * cost, and reopening reverses those movements under the same stock document. Each method opens
 * its own context from the factory; writing methods run in one transaction and commit last. Every
 * total change re-reads the active payments into PaidTotal before WorkOrderMath.Recalculate runs.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>Заказ-наряды.</summary>
public sealed class WorkOrderService(
    IDbContextFactory<AppDbContext> dbFactory,
    UserSession session,
    AuditService audit,
    FleetRules fleet,
    IClock clock)
{
    /// <summary>Список обрезан до такого числа — берутся свежие по дате.</summary>
    public const int ListLimit = 1000;

    /// <summary>Список нарядов — без позиций (для грида).</summary>
    public Task<List<WorkOrderListItem>> ListAsync(WorkOrderFilter filter) =>
        TypedSearch.FirstFoundAsync(filter.Search,
            search => ListTypedAsync(filter with { Search = search }));

    /// <summary>
    /// Builds one filtered page of orders. Query filters are switched off, so orders of a
    /// soft-deleted client can still project and get the suffix. The order's own IsDeleted flag is
    /// then checked by hand in the first Where.
    /// </summary>
    private async Task<List<WorkOrderListItem>> ListTypedAsync(WorkOrderFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.WorkOrders.IgnoreQueryFilters().AsNoTracking();
        // Both date bounds are inclusive. OpenForAsync and HistoryAsync pass DateTime.MinValue and
        // DateTime.MaxValue, so their result is bounded only by the other filters and ListLimit.
        query = query.Where(o => !o.IsDeleted && o.Date >= filter.From && o.Date <= filter.To);
        // Status and OnlyOpen combine with AND. For example, Status = Closed together with
        // OnlyOpen returns no rows. The status is compared as its integer value.
        if (filter.Status is { } status)
            query = query.Where(o => (int)o.Status == (int)status);
        if (filter.OnlyOpen)
            query = query.Where(o => o.Status != WorkOrderStatus.Closed);
        if (filter.ClientId is { } clientId)
            query = query.Where(o => o.ClientId == clientId);
        if (filter.CarId is { } carId)
            query = query.Where(o => o.CarId == carId);
        // A null Ids list adds no condition. An empty list makes Contains false for every row, so
        // the result is empty.
        var ids = filter.Ids;
        if (ids != null)
            query = query.Where(o => ids.Contains(o.Id));
        // When the normalized search key is empty, no text condition is added and the car-name
        // lookup is skipped.
        if (SearchNormalizer.QueryKey(filter.Search).Length > 0)
        {
            // The car names come from the same context and are passed to TypedSearch.Keys together
            // with the raw search text. The resulting keys are matched against SearchText with
            // any-of LIKE.
            var carNames = await TypedSearch.CarNamesAsync(db);
            query = TypedSearch.WhereLikeAny(query, o => o.SearchText, TypedSearch.Keys(filter.Search, carNames));
        }

        // Sorting comes before Take, so the newest ListLimit orders survive. Sorting by Id after
        // Date keeps orders of the same date in a fixed order between calls.
        var rows = await query
            .OrderByDescending(o => o.Date).ThenByDescending(o => o.Id)
            .Take(ListLimit)
            .Select(o => new
            {
                Order = o,
                Client = o.Client.Name + (o.Client.IsDeleted ? " (удалён)" : ""),
                o.Client.Phone,
                Car = o.Car == null ? null : new
                {
                    o.Car.Make,
                    o.Car.Model,
                    o.Car.PlateNumber,
                },
                Master = o.Master == null ? null : o.Master.FullName,
            })
            .ToListAsync();

        // Состояние запчастей — одним набором по всем непроведённым нарядам списка.
        var parts = await PartsDelivery.StatesAsync(
            db,
            rows.Where(r => r.Order.Status != WorkOrderStatus.Closed).Select(r => r.Order.Id).ToList());

        // Today's window runs from midnight of the clock's date up to, but not including, the next
        // midnight. Only appointments that are not canceled and are tied to an order count. When
        // an order has several, the one with the earliest Start is kept: with 09:00 and 14:00,
        // 09:00 wins.
        var today = clock.Now.Date;
        var tomorrow = today.AddDays(1);
        var records = (await db.Appointments.AsNoTracking()
                .Where(a => !a.IsCanceled && a.WorkOrderId != null &&
                    a.Start >= today && a.Start < tomorrow)
                .Select(a => new { OrderId = a.WorkOrderId!.Value, a.Start, a.DurationMinutes })
                .ToListAsync())
            .GroupBy(a => a.OrderId)
            .ToDictionary(g => g.Key, g => g.MinBy(a => a.Start)!);

        return rows.Select(r =>
        {
            // The display label joins make, model and plate with single spaces and skips blank
            // parts. For example, make "X" with a blank model and plate "A1" gives "X A1". A
            // car-less order gets null.
            var item = new WorkOrderListItem(
                r.Order,
                r.Client,
                r.Car == null ? null : string.Join(" ", new[] { r.Car.Make, r.Car.Model, r.Car.PlateNumber }.Where(s => !string.IsNullOrWhiteSpace(s))),
                r.Master)
            {
                // CarName leaves the plate out, because the plate goes to its own Plate field.
                // Closed orders were left out of the parts lookup, so GetValueOrDefault gives them
                // the default PartsState.
                Phone = r.Phone,
                CarName = r.Car == null
                    ? null
                    : string.Join(" ", new[] { r.Car.Make, r.Car.Model }.Where(s => !string.IsNullOrWhiteSpace(s))),
                Plate = r.Car?.PlateNumber,
                Parts = parts.GetValueOrDefault(r.Order.Id),
            };
            // The range uses 24-hour times, with the end taken as start plus duration. For
            // example, start 09:30 with 90 minutes gives "09:30–11:00".
            item.RecordToday = records.TryGetValue(r.Order.Id, out var record)
                ? $"{record.Start:HH:mm}–{record.Start.AddMinutes(record.DurationMinutes):HH:mm}"
                : null;
            // When TryGetValue fails, record is null. RecordTodayStart is then null too, matching
            // the null RecordToday.
            item.RecordTodayStart = record?.Start;
            return item;
        }).ToList();
    }

    /// <summary>Запчасти наряда, которые ещё не пришли.</summary>
    public async Task<List<string>> NotArrivedAsync(int orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await PartsDelivery.NotArrivedAsync(db, orderId);
    }

    /// <summary>
    /// An unparseable code returns null before any context is opened. Only a parsed code is looked
    /// up against the order.
    /// </summary>
    public async Task<int?> OrderOfCodeAsync(int orderId, string code)
    {
        var parsed = MarkingCodes.Parse(code);
        if (parsed == null)
            return null;

        await using var db = await dbFactory.CreateDbContextAsync();
        return await PartCodes.OrderOfAsync(db, orderId, parsed);
    }

    /// <summary>Состояние запчастей одного наряда.</summary>
    public async Task<PartsState> PartsStateAsync(int orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The state is asked for through the same batch call with a one-element list. An order
        // with no entry gets the default PartsState.
        var states = await PartsDelivery.StatesAsync(db, [orderId]);
        return states.GetValueOrDefault(orderId);
    }

    /// <summary>Закупочная цена запчастей наряда. <c>Stock</c> — по строкам наряда: списанные — по себестоимости списания, остальные — по резерву. <c>Direct</c> — по товарам, последняя закупка.</summary>
    public async Task<(Dictionary<int, PartPurchase> Stock, Dictionary<int, PartPurchase> Direct)> PurchasesAsync(
        int orderId, IReadOnlyCollection<int> productIds)
    {
        // Both dictionaries come from one context. Stock is keyed by work-order part line Id,
        // while Direct is keyed by product Id.
        await using var db = await dbFactory.CreateDbContextAsync();

        // Lines with zero quantity are skipped. Only reservations with a positive quantity count,
        // so every divisor later in this method is above zero.
        var lines = await db.WorkOrderParts.AsNoTracking()
            .Where(l => l.WorkOrderId == orderId && l.Quantity > 0)
            .Select(l => new
            {
                l.Id, l.Quantity, l.Cost,
                Held = l.Reservations.Where(r => r.Quantity > 0).Select(r => new { r.Quantity, r.Batch.PurchasePrice }).ToList(),
            })
            .ToListAsync();

        Dictionary<int, PartPurchase> stock = [];
        foreach (var l in lines)
        {
            // Cost is set only when the order is closed, and ReopenAsync clears it. A written-off
            // line is therefore priced from what was really charged and never from its
            // reservations.
            if (l.Cost is { } cost)
            {
                stock[l.Id] = new PartPurchase(ChargedPerUnit(cost, l.Quantity), "по списанию");
                continue;
            }

            // One distinct batch price is used as it is. Several prices give a quantity-weighted
            // average: the summed cost of each reservation divided by the summed reserved
            // quantity. A line with neither cost nor reservations gets no Stock entry.
            var prices = l.Held.Select(r => r.PurchasePrice).Distinct().ToList();
            if (prices.Count > 0)
                stock[l.Id] = prices.Count == 1
                    ? new PartPurchase(prices[0], "по резерву")
                    : new PartPurchase(
                        ChargedPerUnit(l.Held.Sum(r => StockLedger.CostOf(r.Quantity, r.PurchasePrice)), l.Held.Sum(r => r.Quantity)),
                        "в среднем по резерву");
        }

        // Direct prices cover only the product Ids the caller passed. A product with no last
        // purchase is simply missing from the dictionary.
        var direct = (await StockLedger.LastPurchasePricesAsync(db, productIds, byInvoice: false))
            .ToDictionary(p => p.Key, p => new PartPurchase(p.Value, "по последнему приходу"));
        return (stock, direct);
    }

    /// <summary>Цена за единицу: количество — в тысячных долях.</summary>
    internal static long ChargedPerUnit(long cost, long quantity) =>
        (long)Math.Round((decimal)cost * Qty.Scale / quantity, MidpointRounding.AwayFromZero);

    /// <summary>Счётчики — по всем открытым нарядам, а не по отфильтрованному виду.</summary>
    public async Task<OrderCounters> CountersAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Unlike the list, this query keeps the default query filters. The three counts are three
        // separate round trips, so they are not one single snapshot of the data.
        var open = db.WorkOrders.Where(o => o.Status != WorkOrderStatus.Closed);
        return new OrderCounters(
            await open.CountAsync(),
            await open.CountAsync(o => o.Status == WorkOrderStatus.Paid),
            await open.CountAsync(o => o.HasShortage));
    }

    /// <summary>Открытые наряды на машину, а без машины — на клиента.</summary>
    public async Task<List<WorkOrderListItem>> OpenForAsync(int clientId, int? carId)
    {
        // When a car is given, the client filter is dropped, so the open orders on that car are
        // returned whoever the client is. For example, carId 5 gives CarId 5 with ClientId null,
        // and a null carId gives ClientId = clientId.
        return await ListAsync(new WorkOrderFilter(
            DateTime.MinValue,
            DateTime.MaxValue,
            OnlyOpen: true,
            ClientId: carId == null ? clientId : null,
            CarId: carId));
    }

    /// <summary>История нарядов клиента и/или машины.</summary>
    public Task<List<WorkOrderListItem>> HistoryAsync(int? clientId = null, int? carId = null) =>
        ListAsync(new WorkOrderFilter(DateTime.MinValue, DateTime.MaxValue, ClientId: clientId, CarId: carId));

    /// <summary>Наряд целиком — со всеми строками и оплатами (коллекции подгружаем отдельными запросами: несколько коллекций в одном — декартово произведение строк).</summary>
    public async Task<WorkOrder> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Query filters are off so that soft-deleted clients, cars, employees and products on an
        // old order still load. Only the order's own IsDeleted flag is enforced, in
        // FirstOrDefaultAsync.
        var order = await db.WorkOrders.IgnoreQueryFilters().AsNoTracking()
            .AsSplitQuery()
            .Include(o => o.Client)
            .Include(o => o.Car)
            .Include(o => o.Master!).ThenInclude(m => m.Position)
            .Include(o => o.Works).ThenInclude(w => w.Executors).ThenInclude(e => e.Employee)
            .Include(o => o.Works).ThenInclude(w => w.Executors).ThenInclude(e => e.PaySetBy)
            .Include(o => o.Parts).ThenInclude(p => p.Product).ThenInclude(p => p.Unit)
            .Include(o => o.Payments).ThenInclude(p => p.CashAccount)
            .Include(o => o.Payments).ThenInclude(p => p.CanceledBy)
            .FirstOrDefaultAsync(o => o.Id == id && !o.IsDeleted)
            ?? throw new ServiceException("Заказ-наряд не найден.");

        // The split query returns child collections in no defined order, so they are sorted in
        // memory. Ties fall back to Id, which keeps lines with the same SortOrder or payments with
        // the same Date stable.
        order.Works = order.Works.OrderBy(w => w.SortOrder).ThenBy(w => w.Id).ToList();
        order.Parts = order.Parts.OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToList();
        order.Payments = order.Payments.OrderBy(p => p.Date).ThenBy(p => p.Id).ToList();
        return order;
    }

    /// <summary>Сохранить наряд: создать, если <see cref="WorkOrderData.Id"/> = 0, иначе изменить. Проведённый не меняется — сначала его переоткрывают. Итоги пересчитываются.</summary>
    public async Task<WorkOrder> SaveAsync(WorkOrderData data)
    {
        // The permission check and the database-free validation run before any context or
        // transaction is opened, so rejected input costs no round trip.
        session.DemandReception("оформлять и менять заказ-наряды");
        Validate(data);

        await using var db = await dbFactory.CreateDbContextAsync();
        // The transaction covers both SaveChangesAsync calls and the reservation sync between
        // them. A failure at any step leaves nothing committed.
        await using var transaction = await db.BeginWorkAsync();
        var client = await db.Clients.FindAsync(data.ClientId) ?? throw new ServiceException("Выберите клиента.");
        Car? car = null;

        // Машина может быть не выбрана; выбранная должна принадлежать клиенту.
        if (data.CarId is { } carId)
        {
            car = await db.Cars.FindAsync(carId) ?? throw new ServiceException("Автомобиль не найден.");
            // Only an ownership record with no end date counts. A car the client sold earlier,
            // with To set, is rejected.
            var owned = await db.CarOwnerships.AnyAsync(o => o.CarId == carId && o.ClientId == data.ClientId && o.To == null);
            if (!owned)
                throw new ServiceException("Этот автомобиль не принадлежит выбранному клиенту.");
        }
        // A client with a fleet contract must pick a car. A car-less order for that client stops
        // here, before the order itself is loaded.
        var contract = await fleet.ContractAsync(db, client.Id);
        if (contract != null && car == null)
            throw new ServiceException(
                $"«{client.Name}» — автопарк по договору № {contract.Number}: выберите машину из списка парка. " +
                "Если за ремонт платит водитель — оформите наряд на него как на частное лицо.");

        // A new order belongs to the current employee as master. An existing order is loaded
        // tracked, with executors and reservations, because ApplyWorks, ApplyParts and
        // CheckLimited compare against those collections.
        var order = data.Id == 0
            ? db.WorkOrders.Add(new WorkOrder { MasterId = session.EmployeeId }).Entity
            : await db.WorkOrders
                .Include(o => o.Works).ThenInclude(w => w.Executors)
                .Include(o => o.Parts).ThenInclude(p => p.Reservations)
                .AsSplitQuery()
                .FirstOrDefaultAsync(o => o.Id == data.Id)
              ?? throw new ServiceException("Заказ-наряд не найден.");
        db.ExpectVersion(order, data.Version);
        // A closed order is refused even on a plain resave. ReopenAsync must run first, so that
        // written-off stock is reversed before any lines change.
        if (order.Status == WorkOrderStatus.Closed)
            throw new ServiceException("Наряд проведён. Чтобы изменить его, нажмите «Переоткрыть».");
        // The restricted-login check runs after loading, because it compares the incoming lines
        // and discounts with the stored ones.
        if (session.IsLimited)
            CheckLimited(order, data);

        order.Date = data.Date;

        // Без договора у клиента наряд сохраняет прежний договор, только пока клиент тот же.
        order.ContractId = contract != null ? contract.Id
            : order.ClientId == client.Id ? order.ContractId
            : null;
        // ClientId is written only after ContractId, because the contract expression above
        // compares the order's previous ClientId with the new client.
        order.ClientId = client.Id;
        order.CarId = car?.Id;
        order.Mileage = data.Mileage;
        order.Complaint = Clean(data.Complaint);
        order.Recommendations = Clean(data.Recommendations);
        // A fixed amount overrides the percentage. For example, percent 10 sent with amount 500
        // stores percent 0 and amount 500, while amount null keeps percent 10.
        order.WorksDiscountPercent = data.WorksDiscountAmount is null ? data.WorksDiscountPercent : 0;
        order.WorksDiscountAmount = data.WorksDiscountAmount;
        order.PartsDiscountPercent = data.PartsDiscountAmount is null ? data.PartsDiscountPercent : 0;
        order.PartsDiscountAmount = data.PartsDiscountAmount;
        order.Comment = Clean(data.Comment);
        // Without intake data, the due date, completeness, damages and client-parts fields keep
        // their stored values. Dates are compared without time, so a due date on the same day as
        // the order passes.
        if (data.Intake is { } intake)
        {
            if (intake.DueDate is { } due && due.Date < data.Date.Date)
                throw new ServiceException("Срок выполнения не может быть раньше даты наряда.");
            order.DueDate = intake.DueDate?.Date;
            order.Completeness = Clean(intake.Completeness);
            order.Damages = Clean(intake.Damages);
            order.ClientParts = Clean(intake.ClientParts);
        }

        // Исполнителей и товары подгружаем одним запросом каждых, включая удалённых.
        var employeeIds = data.Works.SelectMany(w => w.Executors).Select(e => e.EmployeeId)
            .Concat(order.Works.SelectMany(w => w.Executors).Select(e => e.EmployeeId)).Distinct().ToList();
        // Employees and products of both the incoming and the stored lines are loaded into the
        // change tracker in one query each. Query filters are off, so soft-deleted ones are
        // included.
        await db.Employees.IgnoreQueryFilters().Where(e => employeeIds.Contains(e.Id)).LoadAsync();
        var productIds = data.Parts.Select(p => p.ProductId)
            .Concat(order.Parts.Select(p => p.ProductId)).Distinct().ToList();
        await db.Products.IgnoreQueryFilters().Where(p => productIds.Contains(p.Id)).LoadAsync();
        // The order of these steps matters. ApplyParts gives each line SortOrder = its index, and
        // ApplyCodesAsync relies on that to pair lines with the incoming data. The first save then
        // assigns Ids to new lines and to a new order.
        ApplyWorks(db, order, data.Works, session.EmployeeId, clock.Now);
        ApplyParts(db, order, data.Parts);
        await ApplyCodesAsync(db, order, data.Parts);
        await db.SaveChangesAsync();

        // Reservations are synced only after the save, so new lines already exist with their final
        // quantities.
        foreach (var line in order.Parts)
            await Reservations.SyncLineAsync(db, line);
        // PaidTotal is refreshed before Recalculate, so the totals account for the payments
        // currently active.
        order.PaidTotal = await PaidAsync(db, order.Id);
        WorkOrderMath.Recalculate(order);

        // SearchText needs order.Id, which a new order has only after the first SaveChangesAsync.
        // This is why a second save follows.
        order.SearchText = SearchNormalizer.Combine(
            order.Id.ToString(), client.Name, client.Phone, car?.Make, car?.Model, car?.PlateNumber, car?.Vin);

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return order;
    }

    /// <summary>Добавить работу в открытый наряд клиента или в новый наряд.</summary>
    /// <param name="orderId">Открытый наряд; нет — заводится новый.</param>
    /// <param name="carId">Машина для нового наряда.</param>
    public async Task<WorkOrder> AddWorkAsync(int? orderId, int clientId, int? carId, string name, long price)
    {
        // With no orderId, SaveAsync repeats this check and also applies every SaveAsync rule,
        // including the fleet-contract car requirement and the restricted-login checks.
        session.DemandReception("оформлять и менять заказ-наряды");
        // A new order gets one work line at quantity 1000 (one unit), with the given price used as
        // both catalog and charged price.
        if (orderId is not { } id)
            return await SaveAsync(new WorkOrderData(0, clock.Now, clientId, carId, null, name, null, 0, 0, null, [new(0, null, name, price, price, 1000, [], null, null)], []));

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        // LoadForChangeAsync does not load executors. Only a work line is added here, so they are
        // not needed.
        var order = await LoadForChangeAsync(db, id);
        if (order.Status == WorkOrderStatus.Closed)
            throw new ServiceException($"Наряд № {id} уже проведён — выберите другой или новый наряд.");
        if (order.ClientId != clientId)
            throw new ServiceException($"Наряд № {id} — другого клиента.");
        // On a restricted login, only the master who created the order may add work to it.
        if (session.IsLimited && order.MasterId != session.EmployeeId)
            throw new ServiceException("Этот наряд создал другой мастер — при урезанном входе его можно только смотреть.");

        // The new line goes last. With existing SortOrder values 0, 1 and 4 it gets 5, and in an
        // empty order it gets 0.
        order.Works.Add(new WorkOrderWork
        {
            Name = name,
            CatalogPrice = price,
            Price = price,
            Quantity = 1000,
            SortOrder = order.Works.Count == 0 ? 0 : order.Works.Max(w => w.SortOrder) + 1,
        });
        db.Touch(order);
        // The line is saved first, then the paid total is re-read and the totals are recalculated
        // and saved again, all in the same transaction.
        await db.SaveChangesAsync();

        order.PaidTotal = await PaidAsync(db, order.Id);
        WorkOrderMath.Recalculate(order);
        await db.SaveChangesAsync();

        await transaction.CommitAsync();
        return order;
    }

    /// <summary>Провести наряд: списать брони запчастей, строки пометить себестоимостью, статус «Проведён». Красная строка — запчасть не оприходована.</summary>
    /// <param name="overLimit">Превышение лимита по договору автопарка согласовано.</param>
    /// <param name="overpaid">Оплата больше стоимости наряда допустима.</param>
    public async Task CloseAsync(int id, bool overLimit = false, bool overpaid = false)
    {
        // Two separate checks must both pass: the close permission itself and the reception check.
        session.Demand("проводить наряд");
        session.DemandReception("проводить наряд");
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var order = await LoadForChangeAsync(db, id);
        if (order.Status == WorkOrderStatus.Closed)
            throw new ServiceException("Наряд уже проведён.");
        if (order.Works.Count + order.Parts.Count == 0)
            throw new ServiceException("В наряде нет ни работ, ни запчастей.");
        // A line is red when fewer units are secured than ordered. For example, Secured 1000
        // against Quantity 2000 blocks the close.
        var unreceived = order.Parts.FirstOrDefault(p => p.Secured < p.Quantity);
        if (unreceived != null)
            throw new ServiceException("Провести нельзя: не все запчасти оприходованы (красные строки). Дождитесь прихода.");
        // Строки без цены не проводятся.
        if (order.Parts.Any(p => p.Price is null))
            throw new ServiceException("Провести нельзя: у некоторых запчастей не указана цена.");

        // Totals are refreshed before the fleet step and again after it when PrepareCloseAsync
        // returns true. The later status and overpayment checks then see the latest PaidTotal.
        order.PaidTotal = await PaidAsync(db, id);
        WorkOrderMath.Recalculate(order);

        if (await fleet.PrepareCloseAsync(db, order))
        {
            order.PaidTotal = await PaidAsync(db, id);
            WorkOrderMath.Recalculate(order);
        }
        // The contract-limit rule is applied only when the order is not fully paid. overLimit
        // carries the caller's confirmation into it.
        if (order.Status != WorkOrderStatus.Paid)
            await fleet.DemandCloseUnpaidAsync(db, order, overLimit);
        // Overpayment is refused unless the caller confirmed it. The exception carries both the
        // paid sum and the total for the message.
        if (!overpaid && order.PaidTotal > order.Total)
            throw new OverpaidException(order.PaidTotal, order.Total);

        // The same document key, built from the order Id and title, is what ReopenAsync passes to
        // reverse these movements.
        var document = Document(order);
        var now = clock.Now;

        // Each line's cost is the sum of what ConsumeReserved returns for its reservations, so a
        // line with no reservations ends with cost 0. The reservations are then removed from both
        // the context and the line.
        foreach (var line in order.Parts)
        {
            long cost = 0;
            foreach (var reservation in line.Reservations)
            {
                var batch = await db.Batches.FindAsync(reservation.BatchId)
                    ?? throw new ServiceException("Партия не найдена.");
                cost += StockLedger.ConsumeReserved(db, document, now, batch, reservation.Quantity);
            }
            line.Cost = cost;
            db.PartReservations.RemoveRange(line.Reservations);
            line.Reservations.Clear();
        }

        order.Status = WorkOrderStatus.Closed;
        order.ClosedAt = now;
        // A closed order no longer counts toward the shortage counter in CountersAsync.
        order.HasShortage = false;
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>Переоткрыть проведённый наряд: списанные запчасти возвращаются на склад и снова бронируются.</summary>
    public async Task ReopenAsync(int id)
    {
        session.Demand("переоткрывать наряд");
        session.DemandReception("переоткрывать наряд");
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var order = await LoadForChangeAsync(db, id);
        if (order.Status != WorkOrderStatus.Closed)
            throw new ServiceException("Наряд не проведён.");

        // Outgoing stock movements recorded under this order's document are reversed and saved
        // before the lines are reset. The sync that follows can then reserve the returned stock
        // again.
        await StockLedger.ReverseOutgoingAsync(db, Document(order), clock.Now);
        await db.SaveChangesAsync();

        order.Status = WorkOrderStatus.New;
        order.ClosedAt = null;
        foreach (var line in order.Parts)
        {
            // Clearing Cost makes PurchasesAsync fall back to reservation prices. Secured is
            // zeroed, and each line is then re-reserved from current stock by SyncLineAsync.
            line.Cost = null;
            line.Secured = 0;
            await Reservations.SyncLineAsync(db, line);
        }
        order.PaidTotal = await PaidAsync(db, id);
        WorkOrderMath.Recalculate(order);
        await db.SaveChangesAsync();
        await transaction.CommitAsync();

        // The audit entry is written only after the commit. If the transaction fails, no entry is
        // written, and a failing audit write cannot undo the reopen.
        await audit.WriteAsync(AuditAction.Update, null, AuditFormatter.EntityCaption(typeof(WorkOrder)), order.Id, order.Title);
    }

    /// <summary>Удалить заказ-наряд. Проведённый удалить нельзя — сначала <see cref="ReopenAsync">переоткрыть</see>. Брони запчастей снимаются.</summary>
    public async Task DeleteAsync(int id)
    {
        session.Demand("удалять наряд");
        session.DemandReception("удалять наряд");
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var order = await LoadForChangeAsync(db, id);
        if (order.Status == WorkOrderStatus.Closed)
            throw new ServiceException("Проведённый наряд удалить нельзя. Сначала переоткройте его.");
        // Only payments that are not canceled block deletion. An order whose payments were all
        // canceled can be deleted.
        if (await db.Payments.AnyAsync(p => p.WorkOrderId == id && !p.IsCanceled))
            throw new ServiceException("По наряду есть оплаты — удалить его нельзя. Сначала удалите оплаты (вкладка «Оплаты», с указанием причины).");

        // Every reservation of every line is released before the order is removed, so no stock
        // stays held for a deleted order.
        foreach (var line in order.Parts)
            Reservations.ReleaseAll(db, line);
        order.HasShortage = false;
        db.WorkOrders.Remove(order);
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>Дефициты по запчастям — обеспечено меньше, чем в наряде: сгруппированы по товару, по каждому — наряды.</summary>
    public async Task<List<ShortageItem>> ShortagesAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Lines of closed or deleted orders are left out. The product and its unit are loaded so
        // the result can show names and units without further queries.
        var rows = await db.WorkOrderParts.AsNoTracking()
            .Include(p => p.Product).ThenInclude(p => p.Unit)
            .Where(p => p.Secured < p.Quantity && p.WorkOrder.Status != WorkOrderStatus.Closed && !p.WorkOrder.IsDeleted)
            .ToListAsync();

        // Rows are grouped by product, the missing quantities are summed and the distinct order
        // numbers are listed. For example, order 12 with 3000 ordered and 1000 secured, plus order
        // 15 with 2000 ordered and 0 secured, give 4000 with "№ 12, № 15". Products are sorted by
        // name, ignoring case, in the current culture.
        return rows.GroupBy(l => l.ProductId).Select(g => new ShortageItem(
                g.First().Product,
                g.Sum(l => l.Quantity - l.Secured),
                string.Join(", ", g.Select(l => $"№ {l.WorkOrderId}").Distinct())))
            .OrderBy(s => s.Product.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Число позиций-дефицитов (для бейджа меню) — количество уникальных товаров, без полной загрузки.</summary>
    public async Task<int> ShortageCountAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The same condition as ShortagesAsync counts distinct product Ids on the server, so the
        // badge matches the number of groups in that list.
        return await db.WorkOrderParts
            .Where(p => p.Secured < p.Quantity &&
                p.WorkOrder.Status != WorkOrderStatus.Closed &&
                !p.WorkOrder.IsDeleted)
            .Select(p => p.ProductId).Distinct().CountAsync();
    }

    /// <summary>Комплекс → работы (с нормо-часами, если цена считается по часам) и запчасти (цена — ручная или последняя закупка с наценкой).</summary>
    public async Task<(List<WorkLineData> Works, List<PartLineData> Parts)> ExpandPackageAsync(int packageId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var package = await db.WorkPackages.AsNoTracking()
            .Include(p => p.Items).ThenInclude(i => i.Work).ThenInclude(w => w!.WorkGroup)
            .Include(p => p.Items).ThenInclude(i => i.Product)
            .FirstOrDefaultAsync(p => p.Id == packageId)
            ?? throw new ServiceException("Комплекс не найден.");

        // Only items that point to a product need a last purchase price. Work items are left out
        // of the price lookup.
        var productIds = package.Items.Where(i => i.ProductId != null).Select(i => i.ProductId!.Value).ToList();
        var lastPrices = await StockLedger.LastPurchasePricesAsync(db, productIds, byInvoice: false);
        // All markup rules are read once and reused for every product item in the loop.
        var rules = await db.MarkupRules.AsNoTracking().ToListAsync();
        var norms = await NormHoursService.ReadAsync(db);

        var works = new List<WorkLineData>();
        var parts = new List<PartLineData>();
        // Items are taken in package order. An item that has a work becomes a work line even if it
        // also has a product.
        foreach (var item in package.Items.OrderBy(i => i.SortOrder))
        {
            if (item.Work is { } work)
            {
                // The hour rate exists only when norms are priced by hours. Norm hours then come
                // from the work itself or are derived from its price and the rate. Otherwise both
                // stay null, which satisfies the both-or-neither rule in Validate.
                var hourRate = norms.ByHours ? norms.RateFor(work.WorkGroup) : (long?)null;
                works.Add(new WorkLineData(
                    0, work.Id, work.Name, work.Price, item.Price ?? work.Price, item.Quantity, [],
                    hourRate == null ? null : work.NormHours ?? NormHours.HoursOf(work.Price, hourRate.Value),
                    hourRate));
            }
            else if (item.Product is { } product)
            {
                // A manual product price wins. Otherwise the last purchase price is marked up by
                // the rules, and a product never purchased gets a null price, which CloseAsync
                // refuses. The line is passed with PriceIsManual set to false in every case.
                var purchasePrice = product.ManualPrice
                    ?? (lastPrices.TryGetValue(product.Id, out var last) ? (long?)MarkupService.SalePrice(last, rules) : null);
                parts.Add(new PartLineData(0, product.Id, item.Quantity, purchasePrice, false));
            }
        }

        return (works, parts);
    }

    /// <summary>Сумма активных (не снятых) оплат наряда.</summary>
    internal static async Task<long> PaidAsync(AppDbContext db, int orderId) =>
        await db.Payments.Where(p => p.WorkOrderId == orderId && !p.IsCanceled).SumAsync(p => p.Amount);

    /// <summary>
    /// Close and reopen build the same key from one order, so the stock ledger can pair a write-off
    /// with its reversal.
    /// </summary>
    internal static StockDocument Document(WorkOrder order) => new(StockDocumentType.WorkOrder, order.Id, order.Title, null);

    /// <summary>Наряд для записи: с работами и запчастями с их резервами, отслеживается.</summary>
    private static async Task<WorkOrder> LoadForChangeAsync(AppDbContext db, int id) =>
        await db.WorkOrders
            .AsSplitQuery()
            .Include(o => o.Works)
            .Include(o => o.Parts).ThenInclude(p => p.Reservations)
            .FirstOrDefaultAsync(o => o.Id == id)
        ?? throw new ServiceException("Заказ-наряд не найден.");

    /// <summary>Проверка исходных данных наряда (без обращения к БД).</summary>
    private static void Validate(WorkOrderData data)
    {
        // Percentages outside 0 to 100 are rejected. A null percentage matches neither pattern and
        // passes.
        if (data.WorksDiscountPercent is < 0 or > 100 || data.PartsDiscountPercent is < 0 or > 100)
            throw new ServiceException("Скидка — от 0 до 100 %.");
        // Comparisons with a null amount are false, so an order without fixed discounts passes
        // these checks.
        if (data.WorksDiscountAmount < 0 || data.PartsDiscountAmount < 0)
            throw new ServiceException("Скидка не может быть отрицательной.");

        // Parts without a price count as 0 here. A parts discount amount is therefore limited by
        // the sum of the priced lines only.
        var worksSum = data.Works.Sum(w => WorkOrderMath.LineSum(w.Price, w.Quantity));
        var partsSum = data.Parts.Sum(p => WorkOrderMath.LineSum(p.Price ?? 0, p.Quantity));
        if (data.WorksDiscountAmount > worksSum)
            throw new ServiceException($"Скидка на работы ({Money.FormatRub(data.WorksDiscountAmount.Value)}) больше суммы работ ({Money.FormatRub(worksSum)}).");
        if (data.PartsDiscountAmount > partsSum)
            throw new ServiceException($"Скидка на запчасти ({Money.FormatRub(data.PartsDiscountAmount.Value)}) больше суммы запчастей ({Money.FormatRub(partsSum)}).");
        if (data.Mileage is < 0)
            throw new ServiceException("Пробег не может быть отрицательным.");

        foreach (var work in data.Works)
        {
            if (string.IsNullOrWhiteSpace(work.Name))
                throw new ServiceException("У каждой работы должно быть название.");
            if (work.Price < 0 || work.Quantity <= 0)
                throw new ServiceException($"Работа «{work.Name}»: цена не может быть отрицательной, количество — больше нуля.");
            // Нормо-часы и стоимость часа задаются только вместе.
            if ((work.NormHours ?? 0) < 0 || work.HourRate is <= 0 || (work.NormHours == null) != (work.HourRate == null))
                throw new ServiceException($"Работа «{work.Name}»: нормо-часы не могут быть отрицательными, стоимость часа — больше нуля.");
            if (work.Executors.Count > 0)
            {
                // The same employee twice on one work is rejected, because ApplyWorks matches
                // executors by EmployeeId.
                if (work.Executors.Select(e => e.EmployeeId).Distinct().Count() != work.Executors.Count)
                    throw new ServiceException($"Работа «{work.Name}»: исполнитель указан дважды.");
                // Shares must each be above zero and add up to exactly 100. For example, 60 and 40
                // pass, while 50 and 40 fail.
                if (work.Executors.Any(e => e.SharePercent <= 0) || work.Executors.Sum(e => e.SharePercent) != 100)
                    throw new ServiceException($"Работа «{work.Name}»: доли исполнителей должны быть больше нуля и в сумме давать 100 %.");

                // Only executors that carry a special pay are checked further.
                foreach (var special in work.Executors.Select(e => e.Special).OfType<SpecialPayData>())
                    ValidateSpecialPay(work, special);
            }
        }

        // A part's price may be null, which means not yet priced. It may not be negative, and the
        // quantity must be above zero.
        foreach (var part in data.Parts)
            if (part.Quantity <= 0 || part.Price is < 0)
                throw new ServiceException("У запчастей количество должно быть больше нуля, а цена — не отрицательной.");
    }

    /// <summary>Урезанный вход: только свои наряды, строки можно добавлять, но не удалять, скидки и особую оплату менять нельзя.</summary>
    private void CheckLimited(WorkOrder order, WorkOrderData data)
    {
        // New orders, with Id 0, skip the ownership check. The current employee becomes their
        // master in SaveAsync.
        if (data.Id != 0 && order.MasterId != session.EmployeeId)
            throw new ServiceException("Этот наряд создал другой мастер — при урезанном входе его можно только смотреть.");

        // A stored line counts as removed when no incoming line carries its Id. New incoming lines
        // with Id 0 never match a stored line, so adding is allowed.
        var removesWork = order.Works.Any(w => data.Works.All(d => d.Id != w.Id));
        var removesPart = order.Parts.Any(p => data.Parts.All(d => d.Id != p.Id));
        if (removesWork || removesPart)
            throw new ServiceException("При урезанном входе работы и запчасти можно добавлять, но не удалять.");

        // The incoming discounts must equal the stored ones field by field. Any difference,
        // including a null against 0, is refused.
        if (data.WorksDiscountPercent != order.WorksDiscountPercent || data.PartsDiscountPercent != order.PartsDiscountPercent
            || data.WorksDiscountAmount != order.WorksDiscountAmount || data.PartsDiscountAmount != order.PartsDiscountAmount)
            throw new ServiceException("При урезанном входе нельзя менять скидки.");

        // Особую оплату нельзя ни ставить, ни менять — и по новым строкам тоже.
        foreach (var work in data.Works)
            foreach (var executor in work.Executors)
            {
                // A new work line, with Id 0, never finds a stored executor, so any special pay on
                // it is refused. Without special pay, a null or non-special stored executor counts
                // as unchanged.
                var line = order.Works.FirstOrDefault(w => w.Id == work.Id && work.Id != 0)?.Executors
                    .FirstOrDefault(e => e.EmployeeId == executor.EmployeeId);
                var unchanged = executor.Special is { } special
                    ? line != null && line.PayPercent == special.Percent && line.PayAmount == special.Amount && line.PayReason == special.Reason.Trim()
                    : line is not { HasSpecialPay: true };
                if (!unchanged)
                    throw new ServiceException("При урезанном входе нельзя ставить особую оплату.");
            }
    }

    /// <summary>Особая оплата исполнителя: свой процент или своя сумма (не больше цены работы), причина обязательна.</summary>
    private static void ValidateSpecialPay(WorkLineData work, SpecialPayData special)
    {
        var who = $"Работа «{work.Name}», особая оплата";
        // Exactly one of percent or amount must be set. Both set, or neither, is rejected.
        if ((special.Percent == null) == (special.Amount == null))
            throw new ServiceException($"{who}: укажите или свой процент, или свою сумму.");
        if (special.Percent is < 0 or > 100)
            throw new ServiceException($"{who}: процент — от 0 до 100.");
        // The cap is the full sum of the work line as WorkOrderMath computes it.
        var total = WorkOrderMath.LineSum(work.Price, work.Quantity);
        if (special.Amount is < 0)
            throw new ServiceException($"{who}: сумма не может быть отрицательной.");
        if (special.Amount > total)
            throw new ServiceException($"{who}: сумма {Money.FormatRub(special.Amount!.Value)} больше цены работы {Money.FormatRub(total)}.");
        if (string.IsNullOrWhiteSpace(special.Reason))
            throw new ServiceException($"{who}: укажите причину — она видна при проверке зарплаты.");
        // The limit applies to the trimmed text, which is what ApplySpecialPay stores.
        if (special.Reason.Trim().Length > 300)
            throw new ServiceException($"{who}: причина длиннее 300 знаков — сократите.");
    }

    /// <summary>Особая оплата исполнителя; кто и когда её поставил, пишется только при изменении.</summary>
    private static void ApplySpecialPay(WorkOrderExecutor executor, SpecialPayData? special, int? who, DateTime now)
    {
        // Removing special pay also clears who set it and when.
        if (special == null)
        {
            executor.PayPercent = null;
            executor.PayAmount = null;
            executor.PayReason = null;
            executor.PaySetById = null;
            executor.PaySetAt = null;
            return;
        }

        var reason = special.Reason.Trim();
        // The author and the time are updated only when percent, amount or trimmed reason actually
        // changed. Resaving the same values keeps the original author and time.
        if (executor.PayPercent != special.Percent || executor.PayAmount != special.Amount || executor.PayReason != reason)
        {
            executor.PayPercent = special.Percent;
            executor.PayAmount = special.Amount;
            executor.PayReason = reason;
            executor.PaySetById = who;
            executor.PaySetAt = now;
        }
    }

    private static void ApplyWorks(AppDbContext db, WorkOrder order, IReadOnlyList<WorkLineData> works, int? who, DateTime now)
    {
        // Stored lines missing from the incoming data are deleted. ToList takes a copy first, so
        // the collection is not changed while it is being enumerated.
        foreach (var line in order.Works.Where(w => works.All(d => d.Id != w.Id)).ToList())
        {
            order.Works.Remove(line);
            db.WorkOrderWorks.Remove(line);
        }

        for (var i = 0; i < works.Count; i++)
        {
            var data = works[i];
            // Id 0, or an Id not found on the order, creates a new line. The data's position
            // becomes its SortOrder.
            var line = data.Id == 0 ? null : order.Works.FirstOrDefault(w => w.Id == data.Id);
            if (line == null)
            {
                line = new WorkOrderWork();
                order.Works.Add(line);
            }

            line.WorkId = data.WorkId;
            line.Name = data.Name.Trim();
            line.CatalogPrice = data.CatalogPrice;
            line.Price = data.Price;
            line.Quantity = data.Quantity;
            line.NormHours = data.NormHours;
            line.HourRate = data.HourRate;
            line.SortOrder = i;

            // Executors are matched by EmployeeId. Those no longer listed are deleted, and the
            // rest are updated or added.
            foreach (var executor in line.Executors.Where(e => data.Executors.All(d => d.EmployeeId != e.EmployeeId)).ToList())
            {
                line.Executors.Remove(executor);
                db.WorkOrderExecutors.Remove(executor);
            }

            foreach (var executor in data.Executors)
            {
                var entity = line.Executors.FirstOrDefault(e => e.EmployeeId == executor.EmployeeId);
                if (entity == null)
                {
                    entity = new WorkOrderExecutor { EmployeeId = executor.EmployeeId };
                    line.Executors.Add(entity);
                }

                entity.SharePercent = executor.SharePercent;
                ApplySpecialPay(entity, executor.Special, who, now);
            }
        }
    }

    private static void ApplyParts(AppDbContext db, WorkOrder order, IReadOnlyList<PartLineData> parts)
    {
        // Reservations of a removed line are released before the line is deleted, so the stock it
        // held is freed.
        foreach (var line in order.Parts.Where(p => parts.All(d => d.Id != p.Id)).ToList())
        {
            Reservations.ReleaseAll(db, line);
            order.Parts.Remove(line);
            db.WorkOrderParts.Remove(line);
        }

        for (var i = 0; i < parts.Count; i++)
        {
            var data = parts[i];
            var line = data.Id == 0 ? null : order.Parts.FirstOrDefault(p => p.Id == data.Id);
            // A stored line keeps its product. Changing the product would leave its reservations
            // and codes tied to the wrong product.
            if (line != null && line.ProductId != data.ProductId)
                throw new ServiceException("Товар в строке поменять нельзя — удалите строку и добавьте новую.");
            if (line == null)
            {
                line = new WorkOrderPart { ProductId = data.ProductId };
                order.Parts.Add(line);
            }

            line.Quantity = data.Quantity;
            line.Price = data.Price;
            line.PriceIsManual = data.PriceIsManual;
            line.SortOrder = i;
        }
    }

    /// <summary>Коды «Честного знака» строк запчастей. <see cref="PartLineData.Codes"/> = <c>null</c> — кодов не прислали: прежние коды строки остаются, если их не больше количества, иначе сбрасываются; оставленные учитываются при проверке следующих строк.</summary>
    private static async Task ApplyCodesAsync(AppDbContext db, WorkOrder order, IReadOnlyList<PartLineData> parts)
    {
        // ApplyParts has just set SortOrder to each line's index and removed the stale lines. The
        // sorted lines therefore pair one-to-one with the incoming parts by index.
        var lines = order.Parts.OrderBy(p => p.SortOrder).ToList();
        // The seen set collects codes across all lines of the order, so the same code cannot sit
        // on two lines.
        HashSet<string> seen = [];

        for (var i = 0; i < parts.Count; i++)
        {
            var data = parts[i];
            var line = lines[i];
            // The product is queried once per line, with query filters off, so soft-deleted
            // products still resolve.
            var product = await db.Products.IgnoreQueryFilters().FirstAsync(p => p.Id == line.ProductId);

            if (data.Codes is not { } received)
            {
                var kept = PartCodes.Of(line);
                // Kept codes must not outnumber the units. For example, 3 codes on quantity 2000
                // give 3000 > 2000, so the codes are cleared. Codes that are kept go into seen so
                // later lines are checked against them.
                if (kept.Count * 1000L > line.Quantity)
                    line.MarkingCodes = null;
                else
                    foreach (var code in kept.Select(MarkingCodes.Parse).OfType<MarkingCode>())
                        seen.Add(MarkingCodes.Key(code));
                continue;
            }

            // An empty code list is accepted for any product. A non-empty list is accepted only
            // for piece-marked products.
            if (received.Count > 0 && product.Marking != MarkingKind.Piece)
                throw new ServiceException($"«{product.Name}» — не маркированный товар: коды «Честного знака» ему не нужны.");

            var codes = PartCodes.Check(product, line.Quantity, received, seen);
            // Checked codes are also verified against other orders before they are stored.
            if (codes.Count > 0)
                await PartCodes.DemandNotElsewhereAsync(db, order.Id, product, codes);
            // A product without a GTIN takes the one found in the codes. A GTIN already set is
            // left as it is.
            if (product.Gtin == null && PartCodes.GtinOf(codes) is { } gtin)
                product.Gtin = gtin;
            line.MarkingCodes = PartCodes.Join(codes);
        }
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as null. Anything else is stored trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
