/*
 * Serves the phone's routes by calling the same services the desktop uses and mapping their
 * entities to phone DTOs. Read methods gather data from several services and project it with the
 * private ToDto overloads. Save methods rebuild the desktop's data records from a DTO, filling
 * what the phone does not send from the stored row, then reread by id so the phone gets back the
 * same shape it reads. Checks the phone may override, such as a shared phone number or a car owned
 * by another client, raise PhoneRefusal with a code, and a flag in the DTO skips the check.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Phone.Contracts;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Photos;
using VelvoRix.Services.Stock;
using QRCoder;

namespace VelvoRix.PhoneLink;

/// <summary>Данные маршрутов телефона — через те же службы, что у ПК.</summary>
public sealed class PhoneDataService(AppointmentService appointments, ClientService clients, CarService cars,
    CarCatalogService catalog, WorkOrderService orders, WorkCatalogService works, WorkingHoursService hours, CallLogService calls, ClientMessageService messages, IClock clock, UserSession session,
    CashShiftService shifts, VoiceBookingService voiceBookings, VoiceOrderService voiceOrders, ProductService products, OrderPhotoService photos,
    PostOrderService posts, ShiftService staff, EmployeeService employees, NormHoursService norms)
{
    /// <summary>GET /api/phone/session: кто вошёл в программу на этом ПК.</summary>
    public SessionDto Session() => new(session.EmployeeId, session.EmployeeName);

    /// <summary>GET /api/phone/day: часы работы и записи дня.</summary>
    public async Task<DayDto> DayAsync(DateTime date)
    {
        // The week's schedule is loaded and this date's day taken from it; HoursOf gives null on a
        // non-working day.
        var day = (await hours.GetAsync()).For(date.Date);
        // The bounds are this date's midnight and the next day's midnight, so the list covers one
        // calendar day.
        var list = await appointments.ListAsync(date.Date, date.Date.AddDays(1));
        return new DayDto(date.Date, day.IsWorking, HoursOf(day),
            list.Select(ToDto).ToList());
    }

    /// <summary>PUT /api/phone/appointments/{id}: запись, изменённая или перенесённая на телефоне.</summary>
    public async Task<AppointmentDto> SaveAppointmentAsync(int id, AppointmentSaveDto dto)
    {
        // A new appointment (id 0) is sent without a version, while an existing one carries the
        // version the phone last read. Missing text fields become empty strings.
        var saved = await appointments.SaveAsync(new AppointmentData(id, dto.PostId, dto.Start, dto.DurationMinutes,
            dto.ClientId, dto.CarId, dto.ClientName ?? "", dto.Phone ?? "", dto.CarText ?? "", dto.Reason ?? "",
            dto.EmployeeId, dto.WorkOrderId) { Version = id == 0 ? null : dto.Version });
        // Rereads the saved appointment by id and maps it with the same ToDto that DayAsync uses.
        return ToDto(await appointments.GetAsync(saved.Id));
    }

    /// <summary>GET /api/phone/booking: день для записи — часы, посты, кто на смене и с какого времени можно записать.</summary>
    public async Task<BookingDto> BookingAsync(DateTime date)
    {
        // The week is kept because it is used twice: for the day's hours and for SuggestStart.
        var week = await hours.GetAsync();
        var day = week.For(date.Date);
        // SuggestStart gets the later of the date's midnight and now. For example, with now on
        // 09.06 at 14:30, a request for 10.06 passes 10.06 00:00, while a request for 09.06 passes
        // 09.06 14:30.
        return new BookingDto(date.Date, day.IsWorking, HoursOf(day),
            (await posts.OrderedAsync(onlyActive: true)).Select(p => new PostDto(p.Id, p.Name)).ToList(),
            (await staff.OnShiftAsync(date.Date)).Select(ToDto).ToList(),
            week.SuggestStart(date.Date > clock.Now ? date.Date : clock.Now));
    }

    /// <summary>GET /api/phone/order-form: работающие сотрудники и ставка нормо-часа для формы нового наряда.</summary>
    public async Task<OrderFormDto> OrderFormAsync() =>
        new((await employees.GetAllAsync()).Where(e => e.IsActive).Select(ToDto).ToList(),
            await norms.GetAsync() is { HourRate: > 0 } n ? n.HourRate : null);

    /// <summary>GET /api/phone/owners?phone=&amp;car=: чей это номер — клиенты с ним, их машины и названная словами машина.</summary>
    public async Task<List<PhoneOwnerDto>> OwnersAsync(string phone, string? car)
    {
        var owners = new List<PhoneOwnerDto>();
        // For each client found with this phone, lists the client's cars. When a car was named,
        // CarOfAsync is asked to match that text to a car. The client's stored phone is used, or
        // the queried number when the client has none.
        foreach (var client in await clients.FindByPhoneAsync(0, phone))
            owners.Add(new PhoneOwnerDto(client.Id, client.Name, client.Phone ?? phone,
                (await clients.GetCarsAsync(client.Id)).Select(c => new CarDto(c.Id, $"{c.Make} {c.Model}".Trim(), c.Year, c.PlateNumber, c.Vin)).ToList(),
                string.IsNullOrWhiteSpace(car) ? null : await voiceBookings.CarOfAsync(client.Id, car)));
        return owners;
    }

    /// <summary>POST /api/clients: новый клиент с телефона; номер, который уже есть у другого, — отказ, пока не «всё равно».</summary>
    public async Task<ClientListItemDto> AddClientAsync(ClientSaveDto dto)
    {
        // The pattern [_, ..] matches at least one client with this number, and then the request
        // is refused with code same-phone and the names of those clients. With Anyway set, the
        // duplicate number is saved.
        if (!dto.Anyway && await clients.FindSamePhoneAsync(0, dto.Phone) is [_, ..] same)
            throw new PhoneRefusal("same-phone", $"Этот номер уже есть у клиента: {string.Join(", ", same)}.");
        // Only type, name and phone come from the phone; the other client fields are passed as
        // null.
        var client = await clients.SaveAsync(new ClientData(0, dto.IsCompany ? ClientType.Company : ClientType.Person,
            dto.Name, dto.Phone, null, null, null, null, null, null));
        // A new client has no cars yet, so the list item's car field is null.
        return new ClientListItemDto(client.Id, client.Name, client.Phone, null);
    }

    /// <summary>GET /api/phone/orders: наряды дня, свежие сверху.</summary>
    public async Task<OrderListDto> OrdersAsync(DateTime date)
    {
        // The upper bound is one tick before the next midnight, so the filter covers the whole
        // day.
        var list = await orders.ListAsync(new WorkOrderFilter(date.Date, date.Date.AddDays(1).AddTicks(-1)));
        // The flag is true when the count reaches ListLimit, which tells the phone that the list
        // may be cut short.
        return new OrderListDto(list.Select(ToDto).ToList(), list.Count >= WorkOrderService.ListLimit);
    }

    /// <summary>GET /api/phone/orders/{id}: наряд целиком — работы, запчасти, оплаты и снимки.</summary>
    public async Task<OrderDto> OrderAsync(int id)
    {
        var o = await orders.GetAsync(id);
        // Free stock is fetched in one call for all part products and keyed by product id. A part
        // that is missing from it shows zero through GetValueOrDefault.
        var free = (await products.StockOfAsync(o.Parts.Select(p => p.ProductId).ToList())).ToDictionary(p => p.Product.Id, p => p.Free);
        return new OrderDto(o.Id, o.Date, (OrderState)o.Status, o.ClientId, o.Client.Name, o.Client.Phone ?? "",
            o.Car is { } car ? $"{car.Make} {car.Model}".Trim() : "", o.Car?.PlateNumber ?? "", o.Car?.Vin ?? "", o.Mileage,
            o.Master?.FullName ?? "", o.Complaint ?? "", o.Recommendations ?? "", o.WorksTotal, o.PartsTotal, o.DiscountTotal, o.Total, o.PaidTotal,
            o.Works.Select(w => new WorkLineDto(w.Name, Qty.Format(w.Quantity), w.Price, WorkOrderMath.LineSum(w.Price, w.Quantity),
                string.Join(", ", w.Executors.Select(e => e.Employee.FullName)))
            {
                // ComplexExecutors is true when the stored shares differ from what Evenly gives
                // for the same people, or when any executor has special pay. For example, two
                // executors at 50/50 count as plain, while 70/30 counts as complex.
                Id = w.Id, WorkId = w.WorkId, Units = w.Quantity, NormHours = w.NormHours, HourRate = w.HourRate,
                ExecutorIds = w.Executors.Select(e => e.EmployeeId).ToList(),
                ComplexExecutors = !Same(w.Executors.Select(e => new ExecutorData(e.EmployeeId, e.SharePercent)).ToList(),
                    Evenly(w.Executors.Select(e => e.EmployeeId).ToList())) || w.Executors.Any(e => e.HasSpecialPay),
            }).ToList(),
            o.Parts.Select(p => new PartLineDto(p.Product.Article, p.Product.Brand ?? "", p.Product.Name, Qty.Format(p.Quantity), p.Price,
                WorkOrderMath.LineSum(p.Price ?? 0, p.Quantity), o.Status != WorkOrderStatus.Closed && p.Shortage > 0)
            {
                Id = p.Id, ProductId = p.ProductId, Units = p.Quantity, Unit = p.Product.Unit?.Name ?? "",
                Fractional = p.Product.Unit?.IsFractional ?? false, PriceIsManual = p.PriceIsManual,
                Stock = Qty.Format(free.GetValueOrDefault(p.ProductId)),
            }).ToList(),
            o.Payments.Select(p => new PaymentDto(p.Date, p.CashCaption, p.Amount, p.IsCanceled)).ToList())
        {
            // Closed orders are read-only on the phone, and a limited session may not remove
            // lines. Photo kinds are sent lowercased.
            Version = o.Version,
            CarId = o.CarId,
            Discounts = new DiscountsDto(o.WorksDiscountPercent, o.WorksDiscountAmount, o.PartsDiscountPercent, o.PartsDiscountAmount),
            Editable = o.Status != WorkOrderStatus.Closed,
            CanRemoveLines = !session.IsLimited,
            Photos = (await photos.ListAsync(o.Id)).Select(r => new PhotoDto(r.Id, r.Kind.ToString().ToLowerInvariant(), r.TakenAt)).ToList(),
        };
    }

    /// <summary>POST /api/phone/orders: наряд с телефона — новый (Id = 0) или изменённый. Чего телефон не шлёт
    /// (дата, скидки, комментарий, приёмка, особая оплата), остаётся как в наряде; исполнители без долей — поровну, как «Поровну» на ПК.</summary>
    public async Task<OrderDto> SaveOrderAsync(OrderSaveDto dto)
    {
        // For an existing order, the stored row supplies what the phone does not send: date,
        // discounts and comment. A new order is dated with the clock's now.
        var was = dto.Id == 0 ? null : await orders.GetAsync(dto.Id);
        // The price list is keyed by work id so each line can find its catalog price and work
        // group.
        var catalog = (await works.ListAsync()).ToDictionary(w => w.Id);
        var rates = await norms.GetAsync();
        var saved = await orders.SaveAsync(new WorkOrderData(dto.Id, was?.Date ?? clock.Now, dto.ClientId, dto.CarId, dto.Mileage,
            dto.Complaint ?? "", dto.Recommendations, was?.WorksDiscountPercent ?? 0, was?.PartsDiscountPercent ?? 0, was?.Comment,
            dto.Works.Select(w =>
            {
                // Lines are matched to stored ones by id; a new line has no match and keeps
                // nothing.
                var line = was?.Works.FirstOrDefault(l => l.Id == w.Id);
                // Stored executors, including special pay, are kept only when the phone sent the
                // same set of employee ids in any order. Otherwise the shares are split with
                // Evenly.
                var kept = line?.Executors.Select(e => new ExecutorData(e.EmployeeId, e.SharePercent,
                    e.HasSpecialPay ? new SpecialPayData(e.PayPercent, e.PayAmount, e.PayReason ?? "") : null)).ToList();
                // This is null when the line has no WorkId or the id is not in the price list.
                var work = w.WorkId is { } workId ? catalog.GetValueOrDefault(workId) : null;
                // The catalog price comes from the stored line, then the price list, then the
                // phone's price, while the charged price is the phone's. A line without norm hours
                // gets no hour rate; otherwise it keeps the stored rate, or else uses the rate for
                // the work's group.
                return new WorkLineData(w.Id, w.WorkId, w.Name, line?.CatalogPrice ?? work?.Price ?? w.Price, w.Price, w.Units,
                    kept != null && kept.Select(e => e.EmployeeId).Order().SequenceEqual(w.ExecutorIds.Order()) ? kept : Evenly(w.ExecutorIds),
                    w.NormHours, w.NormHours == null ? null : line?.HourRate ?? rates.RateFor(work?.WorkGroup));
            }).ToList(),
            dto.Parts.Select(p => new PartLineData(p.Id, p.ProductId, p.Units, p.Price, p.PriceIsManual)).ToList())
        {
            // The version comes from the phone, and the discount amounts are kept from the stored
            // order.
            Version = dto.Version,
            WorksDiscountAmount = was?.WorksDiscountAmount,
            PartsDiscountAmount = was?.PartsDiscountAmount,
        });
        // Rereads through OrderAsync so the reply is the full order DTO with stock and photos.
        return await OrderAsync(saved.Id);
    }

    /// <summary>GET /api/clients/{id}: карточка клиента с машинами и последними 10 нарядами.</summary>
    public async Task<ClientDto> ClientAsync(int id)
    {
        var client = await clients.GetAsync(id);
        var owned = await clients.GetCarsAsync(id);
        // The range from MinValue to MaxValue matches any date for this client, and only the first
        // ten rows returned go to the phone.
        var last = await orders.ListAsync(new WorkOrderFilter(DateTime.MinValue, DateTime.MaxValue, ClientId: id));
        return new ClientDto(client.Id, client.Name, client.Type == ClientType.Company, client.Phone, client.Phone2,
            client.Email, client.Comment,
            owned.Select(c => new CarDto(c.Id, $"{c.Make} {c.Model}".Trim(), c.Year, c.PlateNumber, c.Vin)).ToList(),
            last.Take(10).Select(ToDto).ToList());
    }

    /// <summary>POST /api/clients/{id}/cars: машина клиента с телефона; чужая по номеру/VIN — отказ, пока не «передать».</summary>
    public async Task<CarDto> AddCarAsync(int clientId, CarSaveDto dto)
    {
        // Only make, model, year, plate and VIN come from the phone; the remaining text fields are
        // empty.
        var data = new CarData(0, dto.Make, dto.Model ?? "", dto.Year, dto.Plate ?? "", dto.Vin ?? "", "", "", "");
        Car car;
        // When the car belongs to another client and Transfer is set, the car is moved to this
        // client and updated with the sent data. Without Transfer, the second catch refuses with
        // code car-taken and the service's message.
        try { car = await cars.SaveAsync(data, clientId); }
        catch (CarBelongsToAnotherClientException taken) when (dto.Transfer)
        { car = await cars.TransferAndUpdateAsync(taken.CarId, clientId, data); }
        catch (CarBelongsToAnotherClientException taken)
        { throw new PhoneRefusal("car-taken", taken.Message); }
        return new CarDto(car.Id, $"{car.Make} {car.Model}".Trim(), car.Year, car.PlateNumber, car.Vin);
    }

    /// <summary>GET /api/phone/catalog: марки с моделями для подсказок при вводе машины.</summary>
    public async Task<List<CatalogMakeDto>> CatalogAsync() =>
        (await catalog.ListMakesAsync(includeModels: true))
            .Select(m => new CatalogMakeDto(m.Name, m.Models.Select(x => x.Name).Order(StringComparer.CurrentCultureIgnoreCase).ToList()))
            .ToList();

    /// <summary>GET /api/phone/clients/{id}/work-catalog: работы прайса с ценой и исполнителями по умолчанию.</summary>
    public async Task<WorkCatalogDto> WorkCatalogAsync(int clientId)
    {
        await clients.GetAsync(clientId);
        // Only active works from the price list are offered.
        var list = (await works.ListAsync()).Where(w => w.IsActive);
        return new WorkCatalogDto(list.Select(ToDto).ToList(), false);
    }

    /// <summary>POST /api/phone/record-order: наряд по записи — уже привязанный, выбранный открытый или новый.
    /// У клиента есть открытые наряды, а новый не просили — ответ без наряда, со списком открытых: телефон спросит.</summary>
    public async Task<RecordOrderDto> RecordOrderAsync(int appointmentId, RecordOrderRequest request)
    {
        var appointment = await appointments.GetAsync(appointmentId);
        // An order already tied to the appointment wins over anything in the request.
        if (appointment.WorkOrderId is { } tied) return new RecordOrderDto(tied, []);
        // An order the phone picked is linked to the appointment and returned.
        if (request.UseOrderId is { } use)
        {
            await appointments.LinkOrderAsync(appointmentId, use);
            return new RecordOrderDto(use, []);
        }
        // Unless a new order was asked for, open orders for the appointment's client and car are
        // returned with no order id. An appointment without a client skips this and goes on to
        // create an order.
        if (!request.CreateNew && appointment.ClientId is { } clientId
            && await orders.OpenForAsync(clientId, appointment.CarId) is [_, ..] open)
            return new RecordOrderDto(null, open.Select(ToDto).ToList());
        // Creates the order from the appointment, dated with the clock's now.
        return new RecordOrderDto((await appointments.CreateOrderAsync(appointmentId, clock.Now)).Id, []);
    }

    /// <summary>GET /api/phone/shift-notes: заметки принятой смены; смена не принята — Open = false.</summary>
    public async Task<ShiftNotesDto> ShiftNotesAsync() =>
        await shifts.OpenNotesAsync() is { } notes ? new ShiftNotesDto(notes, true) : new ShiftNotesDto("", false);

    /// <summary>POST /api/phone/shift-notes: строка с телефона — в заметки принятой смены.</summary>
    public async Task<ShiftNotesDto> AddShiftNoteAsync(VoiceTextDto dto) => new(await shifts.AddNotesAsync(dto.Text), true);

    /// <summary>POST /api/phone/voice-booking: запись со слов мастера — что понято из фразы.</summary>
    public async Task<VoiceBookingDto> VoiceBookingAsync(VoiceTextDto dto)
    {
        var b = await voiceBookings.ParseAsync(dto.Text);
        return new VoiceBookingDto(b.Heard, b.Day, b.Time, b.ClientId, b.ClientName, b.Phone, b.CarId, b.CarText, b.Reason);
    }

    /// <summary>POST /api/phone/voice-order: наряд со слов мастера — клиент, машина, жалоба и работы прайса.</summary>
    public async Task<VoiceOrderDto> VoiceOrderAsync(VoiceOrderRequestDto dto)
    {
        // A spoken work that matched a price-list entry carries that entry as a WorkPickDto;
        // otherwise it carries null.
        var o = await voiceOrders.ParseAsync(dto.Text, dto.ClientId);
        return new VoiceOrderDto(o.Heard, o.ClientId, o.ClientName, o.Phone, o.CarId, o.CarText, o.Mileage, o.Complaint,
            o.Works.Select(w => new VoiceWorkDto(w.Said, w.Name, w.Work is { } work ? ToDto(work) : null)).ToList());
    }

    /// <summary>GET /api/clients?search=: список клиентов — поиск по телефону, госномеру или ФИО.</summary>
    public async Task<List<ClientListItemDto>> ClientsAsync(string? search) =>
        (await clients.SearchAsync(search ?? "")).Select(c => new ClientListItemDto(c.Client.Id, c.Client.Name, c.Client.Phone, c.Cars)).ToList();

    /// <summary>GET /api/phone/products?search=: товары для наряда со свободным остатком и ценой продажи.</summary>
    public async Task<List<ProductPickDto>> ProductsAsync(string? search) =>
        (await products.SearchAsync(search)).Select(p => new ProductPickDto(p.Product.Id, p.Product.Name, p.Product.Article,
            p.Product.Brand, p.Product.Unit?.Name, p.Product.Unit?.IsFractional ?? false, p.Free, p.SalePrice)).ToList();

    /// <summary>POST /api/phone/orders/{id}/photos?kind=: снимок JPEG с телефона к наряду.</summary>
    public async Task<PhotoDto> AddPhotoAsync(int orderId, string? kind, byte[] jpeg)
    {
        // A missing or unknown kind falls back to Damage. Parsing ignores case, and the kind is
        // returned lowercased.
        var row = await photos.AddAsync(orderId, Enum.TryParse<PhotoKind>(kind, true, out var k) ? k : PhotoKind.Damage, jpeg);
        return new PhotoDto(row.Id, row.Kind.ToString().ToLowerInvariant(), row.TakenAt);
    }

    /// <summary>Карточка звонящего для телефона: кто это, его машина, открытые наряды и записи на сегодня.</summary>
    public async Task<CallerCardDto?> CallerAsync(string number)
    {
        var caller = await calls.CallerAsync(number);
        // An unknown caller gives null. Otherwise the lines list open orders first and then
        // today's appointments, and the card shows the first car or an empty string.
        if (caller.Client == null) return null;
        return new CallerCardDto(caller.Client.Name, caller.Cars.FirstOrDefault() ?? "",
            [.. caller.OpenOrders.Select(o => $"{o.Order.Title}: {o.CarName ?? o.Car}"),
             .. caller.Today.Select(a => $"Запись на {a.Start:HH:mm}: {a.Reason}")]);
    }

    /// <summary>GET /api/phone/calls: журнал звонков за неделю, свежие сверху.</summary>
    public async Task<List<CallDto>> CallsAsync()
    {
        // The window runs from seven days ago to one minute after now. The state is Ended once the
        // call has ended, Talking if it was answered, and Ringing otherwise.
        var list = await calls.ListAsync(clock.Now.AddDays(-7), clock.Now.AddMinutes(1));
        return list.Select(c => new CallDto(c.Call.CallKey, c.Call.Direction == CallDirection.Incoming, c.Call.Number,
            c.Call.StartedAt, c.Call.Ended ? CallState.Ended : c.Call.Answered ? CallState.Talking : CallState.Ringing,
            c.Call.Answered, c.Call.DurationSeconds)).ToList();
    }

    /// <summary>QR подписки клиента на бота «Макс» — телефон показывает его во весь экран (link-сообщение show-qr).</summary>
    public async Task<MaxQrDto> MaxQrAsync(int clientId)
    {
        // The client is loaded first so that its subscribed flag can be returned on both paths.
        var client = await clients.GetAsync(clientId);
        // Without a subscribe link, the reply has an empty link and image and a message pointing
        // to the desktop settings.
        if (await messages.SubscribeLinkAsync(clientId) is not { } link)
            return new MaxQrDto("", "", "Бот «Макс» не подключён: Настройки → «Сообщения» на ПК.", client.MaxUserId != null);
        using var generator = new QRCodeGenerator();
        // The QR uses error correction level M and is drawn at 8 pixels per module as a PNG, which
        // is sent inline as a data URI.
        using var code = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        return new MaxQrDto(link, "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(code).GetGraphic(8)),
            "", client.MaxUserId != null);
    }

    /// <summary>
    /// Default executors come from the work itself, or from its group when the work has none, or
    /// else the list is empty.
    /// </summary>
    private static WorkPickDto ToDto(Work w) => new(w.Id, w.Name, w.WorkGroup?.Name, w.Price, w.NormHours,
        w.WorkGroup?.HourRate, (w.DefaultExecutors.Count > 0 ? w.DefaultExecutors.Select(e => e.EmployeeId)
            : w.WorkGroup?.DefaultExecutors.Select(e => e.EmployeeId) ?? []).ToList()) { Units = w.DefaultQuantity };

    /// <summary>Доли поровну, остаток округления — первому, как «Поровну» в составе исполнителей на ПК.</summary>
    private static List<ExecutorData> Evenly(IReadOnlyList<int> ids)
    {
        // Math.Max keeps an empty list from dividing by zero, and the result is then empty. With 3
        // ids, each is round(33.333, 2) = 33.33 and the first gets 100 − 66.66 = 33.34. With 1 id,
        // that id gets 100.
        var each = Math.Round(100m / Math.Max(ids.Count, 1), 2);
        return ids.Select((id, i) => new ExecutorData(id, i == 0 ? 100m - each * (ids.Count - 1) : each)).ToList();
    }

    /// <summary>
    /// Both lists are sorted by employee id, so listing order does not matter, while the shares
    /// must match exactly.
    /// </summary>
    private static bool Same(List<ExecutorData> a, List<ExecutorData> b) =>
        a.OrderBy(e => e.EmployeeId).Select(e => (e.EmployeeId, e.SharePercent)).SequenceEqual(b.OrderBy(e => e.EmployeeId).Select(e => (e.EmployeeId, e.SharePercent)));

    /// <summary>
    /// Gives the opening and closing time as hours and minutes joined by an en dash, or null on a
    /// non-working day.
    /// </summary>
    private static string? HoursOf(DaySchedule day) => day.IsWorking ? $"{day.Open:hh\\:mm}–{day.Close:hh\\:mm}" : null;

    /// <summary>
    /// An employee without a position gets an empty position name.
    /// </summary>
    private static EmployeeDto ToDto(Employee e) => new(e.Id, e.FullName, e.Position?.Name ?? "");

    /// <summary>
    /// The last flag is true when the parts tone is Waiting or Coming, and false when Parts is
    /// null. The car's name falls back to its text.
    /// </summary>
    private static OrderListItemDto ToDto(WorkOrderListItem i) => new(i.Order.Id, i.Order.Date, (OrderState)i.Order.Status,
        i.Client, i.Phone ?? "", i.CarName ?? i.Car, i.Plate ?? "", i.Order.Total, i.Order.PaidTotal,
        i.Parts is { Tone: PartsTone.Waiting or PartsTone.Coming });

    /// <summary>
    /// The client name comes from the linked client first, while the phone comes from the
    /// appointment first and then from the client.
    /// </summary>
    private static AppointmentDto ToDto(Appointment a) => new(a.Id, a.Start, a.DurationMinutes, a.Post?.Name,
        a.Client?.Name ?? a.ClientName, a.Phone ?? a.Client?.Phone,
        a.Car is { } car ? $"{car.Make} {car.Model}".Trim() : a.CarText, a.Car?.PlateNumber, a.Reason,
        a.Employee?.FullName, a.ClientId, a.WorkOrderId)
    {
        // An appointment already tied to a work order is not editable from the phone.
        PostId = a.PostId,
        EmployeeId = a.EmployeeId,
        CarId = a.CarId,
        Version = a.Version,
        Editable = a.WorkOrderId == null,
    };
}
