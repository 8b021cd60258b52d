/*
 * End-to-end tests of the phone link. Each test starts its own LinkedPhone, usually pairs it, and
 * then drives the PC's HTTPS API, the WebSocket link, the download port or UDP discovery as the
 * phone would. Data is seeded straight through the host's services or database and read back
 * through them. That way each test checks that a phone action lands in the same stores the PC
 * uses, and that PC data reaches the phone. Every test owns its host, ports and temp folder
 * through await using, so no state is shared between tests.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Phone.Contracts;
using VelvoRix.PhoneLink;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Photos;
using VelvoRix.Services.Stock;

namespace VelvoRix.Tests.PhoneLink;

public sealed class PhoneLinkTests
{
    [Fact]
    public async Task Phone_pairs_once_with_the_secret_from_the_qr_and_only_its_token_is_let_in()
    {
        // Before pairing, a code that the invitation did not issue is refused with 403.
        await using var phone = await LinkedPhone.StartAsync();
        var wrong = await phone.Http.PostAsJsonAsync("/api/phone/pair", new PairRequest("0000", "Redmi"), PhoneProtocol.Json);
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);

        // After pairing, the session endpoint accepts the bearer token and the server's status
        // reports it as paired.
        await phone.PairAsync();
        Assert.Equal(HttpStatusCode.OK, (await phone.Http.GetAsync("/api/phone/session")).StatusCode);
        Assert.True(phone.Server.Status.Paired);

        // Секрет годен на одно предъявление; чужой токен — 401.
        var again = await phone.Http.PostAsJsonAsync("/api/phone/pair", new PairRequest(phone.Invitation.Code, "Другой"), PhoneProtocol.Json);
        Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);
        // An unknown token turns the same session request into 401, which is distinct from the 403
        // returned for a bad pairing code.
        phone.Http.DefaultRequestHeaders.Authorization = new("Bearer", "not-a-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.Http.GetAsync("/api/phone/session")).StatusCode);
    }

    [Fact]
    public async Task Day_screen_lists_the_booked_appointment_and_a_move_from_the_phone_lands_in_the_base_but_not_from_a_stale_copy()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        // Filled inside the block, so the context is disposed before the services touch the
        // database.
        int postId;
        await using (var db = await phone.Host.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            var post = db.Posts.Add(new Post { Name = "Подъёмник" }).Entity;
            await db.SaveChangesAsync();
            postId = post.Id;
        }
        var appointments = phone.Host.Get<AppointmentService>();
        var start = DateTime.Today.AddHours(10);
        // Booked through the PC's service without a client id, so the phone has to show it by the
        // name and start time stored on the appointment.
        var booked = await appointments.SaveAsync(new AppointmentData(0, postId, start, 60, null, null,
            "Сидоров", "+79161234567", "Лада Веста", "Замена масла"));

        // The date goes out as yyyy-MM-dd, and the day list returns the appointment together with
        // its current Version.
        var day = await phone.Http.GetFromJsonAsync<DayDto>($"/api/phone/day?date={DateTime.Today:yyyy-MM-dd}", PhoneProtocol.Json);
        var shown = Assert.Single(day!.Appointments);
        Assert.Equal(("Сидоров", start), (shown.Client, shown.Start));

        // The phone echoes the Version it read. The move shifts the start by three hours and the
        // length from 60 to 90 minutes.
        var moved = await phone.Http.PutAsJsonAsync($"/api/phone/appointments/{booked.Id}", new AppointmentSaveDto(booked.Id,
            shown.Version, postId, start.AddHours(3), 90, null, null, shown.Client, shown.Phone, "Лада Веста", shown.Reason, null), PhoneProtocol.Json);
        moved.EnsureSuccessStatusCode();
        // Read back through the PC service, so the change is checked in the database and not only
        // in the HTTP response.
        Assert.Equal((start.AddHours(3), 90), ((await appointments.GetAsync(booked.Id)).Start, (await appointments.GetAsync(booked.Id)).DurationMinutes));

        // Копия с прежней версией устарела: её правка не затирает новую.
        var stale = await phone.Http.PutAsJsonAsync($"/api/phone/appointments/{booked.Id}", new AppointmentSaveDto(booked.Id,
            shown.Version, postId, start, 60, null, null, shown.Client, shown.Phone, "Лада Веста", shown.Reason, null), PhoneProtocol.Json);
        // The second PUT reuses the old Version, so the answer is 409 and the start stays three
        // hours later.
        Assert.Equal((HttpStatusCode.Conflict, start.AddHours(3)), (stale.StatusCode, (await appointments.GetAsync(booked.Id)).Start));
    }

    [Fact]
    public async Task Client_added_from_the_phone_is_found_on_the_pc_and_a_taken_number_is_asked_about()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        // A client posted through /api/clients is then found by the PC's search on the surname.
        var added = await phone.Http.PostAsJsonAsync("/api/clients", new ClientSaveDto(false, "Кузнецов Олег", "+79035550011", false), PhoneProtocol.Json);
        added.EnsureSuccessStatusCode();
        Assert.Contains(await phone.Host.Get<ClientService>().SearchAsync("Кузнецов"), c => c.Client.Name == "Кузнецов Олег");

        // A second client with the same phone number gets an error body whose Code is same-phone.
        var same = await phone.Http.PostAsJsonAsync("/api/clients", new ClientSaveDto(false, "Олег", "+79035550011", false), PhoneProtocol.Json);
        Assert.Equal("same-phone", (await same.Content.ReadFromJsonAsync<ErrorDto>(PhoneProtocol.Json))!.Code);
    }

    [Fact]
    public async Task Pc_dial_reaches_the_phone_over_the_link_and_the_reported_call_lands_in_the_journal()
    {
        await using var phone = await LinkedPhone.StartAsync();
        // With no link open yet, dialing reports NoPhone.
        Assert.Equal(DialOutcome.NoPhone, (await phone.Server.DialAsync("+79161234567", "Иванов")).Outcome);
        // The token from pairing opens the link; the ping/pong round trip shows the socket is live
        // before dialing.
        using var link = await phone.LinkAsync(await phone.PairAsync());
        await LinkedPhone.SendAsync(link, new LinkMessage("ping"));
        Assert.Equal("pong", (await LinkedPhone.ReceiveAsync(link)).Type);

        // Not awaited yet, because the dial waits for the phone's dial-result, so the phone side
        // has to read the request and answer first.
        var dial = phone.Server.DialAsync("+79161234567", "Иванов");
        var asked = await LinkedPhone.ReceiveAsync(link);
        Assert.Equal(("dial", "+79161234567"), (asked.Type, asked.Dial!.Number));
        // The result echoes the Id of the dial request so the server can match it to the pending
        // dial; true makes the outcome Dialing.
        await LinkedPhone.SendAsync(link, new LinkMessage("dial-result") { Result = new DialResultDto(asked.Dial.Id, true, null) });
        Assert.Equal(DialOutcome.Dialing, (await dial).Outcome);

        // An outgoing call that ended 35 seconds after starting 40 seconds ago. The journal is
        // queried from a minute before it to a minute after now.
        var started = DateTime.Now.AddSeconds(-40);
        await LinkedPhone.SendAsync(link, new LinkMessage("call")
        {
            Call = new CallDto("c-1", false, "+79161234567", started, CallState.Ended, true, 35),
        });
        // The server acknowledges the call by the phone-side id before the test reads the journal.
        var ack = await LinkedPhone.ReceiveAsync(link);
        Assert.Equal(("call-ack", "c-1"), (ack.Type, ack.Ack));
        var journal = await phone.Host.Get<CallLogService>().ListAsync(started.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        // Exactly one journal entry, stored as an outgoing, answered call of 35 seconds.
        var call = Assert.Single(journal).Call;
        Assert.Equal((CallDirection.Outgoing, true, 35), (call.Direction, call.Answered, call.DurationSeconds));

        // Входящий от клиента из базы: телефону приходит карточка звонящего.
        await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Иванов Иван", "+79161234567",
            null, null, null, null, null, null));
        await LinkedPhone.SendAsync(link, new LinkMessage("call")
        {
            Call = new CallDto("c-2", true, "+79161234567", DateTime.Now, CallState.Ringing, false, 0),
        });
        // The ack arrives before the caller card, and the test reads the two messages in that
        // order.
        Assert.Equal("call-ack", (await LinkedPhone.ReceiveAsync(link)).Type);
        Assert.Equal("Иванов Иван", (await LinkedPhone.ReceiveAsync(link)).Caller!.Name);
    }

    [Fact]
    public async Task Stop_does_not_hang_on_a_connected_phone_that_does_not_answer()
    {
        await using var phone = await LinkedPhone.StartAsync();
        using var link = await phone.LinkAsync(await phone.PairAsync());
        // The ping proves the link is open. After this the test stops reading, so the socket never
        // answers the server's close.
        await LinkedPhone.SendAsync(link, new LinkMessage("ping"));
        Assert.Equal("pong", (await LinkedPhone.ReceiveAsync(link)).Type);

        // Телефон на связи, но больше не читает и не отвечает на закрытие.
        await phone.Server.StopAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // The WaitAsync above fails the test if stopping takes more than 5 seconds; after the stop
        // the status must show no connection. DisposeAsync then stops the server a second time.
        Assert.False(phone.Server.Status.Connected);
    }

    [Fact]
    public async Task Apk_is_served_from_the_app_folder_on_the_download_port()
    {
        await using var phone = await LinkedPhone.StartAsync();
        using var http = new HttpClient();
        // The server offers exactly one download link, and while the app folder is empty it
        // answers 404.
        var link = Assert.Single(phone.Server.DownloadLinks());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(link)).StatusCode);

        byte[] apk = [0x50, 0x4B, 3, 4, 42];
        // Once a file with this name is in the app folder, the same link returns its bytes
        // unchanged, fetched by a plain HttpClient with no certificate pin.
        await File.WriteAllBytesAsync(Path.Combine(phone.Options.AppFolder, "Phone-App.apk"), apk);
        Assert.Equal(apk, await http.GetByteArrayAsync(link));
    }

    [Fact]
    public async Task Pc_answers_the_lan_search_with_its_https_port()
    {
        await using var phone = await LinkedPhone.StartAsync();
        using var udp = new System.Net.Sockets.UdpClient();
        // The probe goes to the discovery port on loopback. The reply is awaited for at most 10
        // seconds and must hold the HTTPS port as a JSON field.
        await udp.SendAsync("VelvoRix?"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, phone.Options.DiscoveryPort));
        var answer = await udp.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Assert.Contains($"\"port\":{phone.Options.HttpsPort}", System.Text.Encoding.UTF8.GetString(answer.Buffer));
    }

    [Fact]
    public async Task Phone_gets_the_max_qr_of_a_client_once_the_bot_is_known()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        // The client is saved without a phone number.
        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Иванов Иван", null,
            null, null, null, null, null, null));
        var url = $"/api/phone/clients/{client.Id}/max-qr";
        // While no bot is configured, the answer carries a non-empty Problem.
        Assert.NotEmpty((await phone.Http.GetFromJsonAsync<MaxQrDto>(url, PhoneProtocol.Json))!.Problem);

        // Once the Messages.Bot setting is stored, the same request returns a link with a start
        // parameter and a PNG as a base64 data URL.
        await phone.Host.Get<SettingsService>().SetAsync("Messages.Bot", "autopost_bot|АвтоПост");
        var qr = await phone.Http.GetFromJsonAsync<MaxQrDto>(url, PhoneProtocol.Json);
        Assert.Contains("?start=", qr!.Link);
        Assert.StartsWith("data:image/png;base64,", qr.Png);
    }

    [Fact]
    public async Task Phone_adds_a_car_to_the_client_and_the_card_and_the_day_show_it_with_its_order()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Петров Пётр", "+79260001122",
            null, null, null, null, null, null));
        // The phone adds a car to a client created on the PC; the returned CarDto supplies the car
        // id used for the order.
        var added = await phone.Http.PostAsJsonAsync($"/api/clients/{client.Id}/cars",
            new CarSaveDto("Лада", "Веста", 2020, "А123ВС777", null, false), PhoneProtocol.Json);
        var car = (await added.Content.ReadFromJsonAsync<CarDto>(PhoneProtocol.Json))!;
        // A work order for that client and car is saved through the PC service, dated now, so it
        // falls in today's list.
        var order = await phone.Host.Get<WorkOrderService>().SaveAsync(new WorkOrderData(0, DateTime.Now, client.Id, car.Id, null,
            "Стучит спереди", null, 0, 0, null, [new WorkLineData(0, null, "Диагностика", 100000, 100000, 1000, [])], []));

        // Today's order list shows the order with the client's name and the plate; the card shows
        // the car as make plus model and its single order.
        var day = await phone.Http.GetFromJsonAsync<OrderListDto>($"/api/phone/orders?date={DateTime.Today:yyyy-MM-dd}", PhoneProtocol.Json);
        Assert.Equal((order.Id, "Петров Пётр", "А123ВС777"), (day!.Orders[0].Id, day.Orders[0].Client, day.Orders[0].Plate));
        var card = await phone.Http.GetFromJsonAsync<ClientDto>($"/api/clients/{client.Id}", PhoneProtocol.Json);
        Assert.Equal(("Лада Веста", order.Id), (Assert.Single(card!.Cars).Name, Assert.Single(card.Orders).Id));
        // A catalog work saved on the PC appears in the client's work catalog on the phone with
        // the same price.
        await phone.Host.Get<WorkCatalogService>().SaveAsync(new WorkData(0, "ТО", "Замена масла", 150000, true, null));
        var works = await phone.Http.GetFromJsonAsync<WorkCatalogDto>($"/api/phone/clients/{client.Id}/work-catalog", PhoneProtocol.Json);
        Assert.Equal(("Замена масла", 150000L), (Assert.Single(works!.Works).Name, works.Works[0].Price));

        // Тот же госномер другому клиенту — отказ, пока телефон не попросит передать машину.
        var other = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Сидоров", null,
            null, null, null, null, null, null));
        // The same plate for a second client is refused with car-taken while the last flag is
        // false.
        var taken = await phone.Http.PostAsJsonAsync($"/api/clients/{other.Id}/cars",
            new CarSaveDto("Лада", "Веста", 2020, "А123ВС777", null, false), PhoneProtocol.Json);
        Assert.Equal("car-taken", (await taken.Content.ReadFromJsonAsync<ErrorDto>(PhoneProtocol.Json))!.Code);
        // With the flag true, the existing car moves to the other client: that client's only car
        // has the first car's id.
        await phone.Http.PostAsJsonAsync($"/api/clients/{other.Id}/cars",
            new CarSaveDto("Лада", "Веста", 2020, "А123ВС777", null, true), PhoneProtocol.Json);
        Assert.Equal(car.Id, Assert.Single(await phone.Host.Get<ClientService>().GetCarsAsync(other.Id)).Id);
    }

    [Fact]
    public async Task Order_recorded_from_the_phone_for_an_appointment_offers_the_open_one_then_lands_new_in_the_base()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        // Setup: a post, a client, an open order for that client, and an appointment linked to the
        // client by id.
        var postId = await phone.Host.AddAsync(new Post { Name = "Подъёмник" });
        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Петров Пётр", "+79260001122",
            null, null, null, null, null, null));
        var open = await phone.Host.Get<WorkOrderService>().AddWorkAsync(null, client.Id, null, "Диагностика", 100000);
        var booked = await phone.Host.Get<AppointmentService>().SaveAsync(new AppointmentData(0, postId, DateTime.Today.AddHours(10), 60,
            client.Id, null, "Петров Пётр", "+79260001122", "", "Замена масла"));

        // Local helper that posts to record-order for this appointment and reads back the
        // RecordOrderDto.
        async Task<RecordOrderDto> RecordAsync(RecordOrderRequest request) => (await (await phone.Http.PostAsJsonAsync(
            $"/api/phone/record-order?appointmentId={booked.Id}", request, PhoneProtocol.Json)).Content.ReadFromJsonAsync<RecordOrderDto>(PhoneProtocol.Json))!;
        // With the flag false and an open order present, nothing is recorded: OrderId is null and
        // Open lists that order.
        var asked = await RecordAsync(new RecordOrderRequest(null, false));
        Assert.Equal((null, open.Id), (asked.OrderId, Assert.Single(asked.Open).Id));

        // With the flag true, a new order is created and linked to the appointment, and it takes
        // the appointment's reason as its complaint.
        var recorded = await RecordAsync(new RecordOrderRequest(null, true));
        Assert.NotEqual(open.Id, recorded.OrderId);
        Assert.Equal(recorded.OrderId, (await phone.Host.Get<AppointmentService>().GetAsync(booked.Id)).WorkOrderId);
        Assert.Equal("Замена масла", (await phone.Host.Get<WorkOrderService>().GetAsync(recorded.OrderId!.Value)).Complaint);
    }

    [Fact]
    public async Task Shift_note_from_the_phone_is_seen_on_the_pc()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        // Before any cash shift is open, the shift notes report Open as false.
        Assert.False((await phone.Http.GetFromJsonAsync<ShiftNotesDto>("/api/phone/shift-notes", PhoneProtocol.Json))!.Open);
        // An employee with PIN login is signed in so that a cash shift can be opened with a first
        // note.
        var master = await phone.Host.AddAsync(new Employee { FullName = "Петров Пётр", CanLogin = true, PinHash = PinHasher.Hash("2580") });
        await phone.Host.Get<AuthService>().SignInAsync(master, "2580");
        await phone.Host.Get<CashShiftService>().OpenAsync(0, null, "Ключи от Весты у мастера");

        // The phone's note is appended after the existing note, separated by a newline.
        var sent = await phone.Http.PostAsJsonAsync("/api/phone/shift-notes", new VoiceTextDto("Сидоров заберёт Гранту в 18"), PhoneProtocol.Json);
        sent.EnsureSuccessStatusCode();
        Assert.Equal("Ключи от Весты у мастера\nСидоров заберёт Гранту в 18", await phone.Host.Get<CashShiftService>().OpenNotesAsync());
    }

    [Fact]
    public async Task Phone_dictation_becomes_a_booking_and_an_order_draft_with_the_client_found_by_the_number()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Иванов Иван", "+79161234567",
            null, null, null, null, null, null));
        // The dictated number starts with different digits than the stored one, yet the tests
        // below expect the client to be matched by it.
        const string said = "89161234567 на завтра на десять, пробег 120000, стучит подвеска";

        var booking = await (await phone.Http.PostAsJsonAsync("/api/phone/voice-booking", new VoiceTextDto(said), PhoneProtocol.Json))
            .Content.ReadFromJsonAsync<VoiceBookingDto>(PhoneProtocol.Json);
        // Booking: the client is found by the number, and tomorrow's date and 10:00 are taken from
        // the words.
        Assert.Equal((client.Id, DateTime.Today.AddDays(1), TimeSpan.FromHours(10)), (booking!.ClientId, booking.Day, booking.Time));
        var order = await (await phone.Http.PostAsJsonAsync("/api/phone/voice-order", new VoiceOrderRequestDto(said, null), PhoneProtocol.Json))
            .Content.ReadFromJsonAsync<VoiceOrderDto>(PhoneProtocol.Json);
        // Order draft: the same client, mileage 120000, and the whole dictated text as the
        // complaint.
        Assert.Equal((client.Id, 120000, said), (order!.ClientId, order.Mileage, order.Complaint));
    }

    [Fact]
    public async Task Phone_finds_the_client_and_the_product_and_its_photo_lands_on_the_order()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Кузнецов Олег", "+79035550011",
            null, null, null, null, null, null));
        // The unit is looked up by name; FirstAsync throws if the initialized database does not
        // already hold it.
        await using var db = phone.Host.Db();
        var unit = await db.Units.Where(u => u.Name == "шт").Select(u => u.Id).FirstAsync();
        await phone.Host.Get<ProductService>().SaveAsync(new ProductData(0, "OC 90", "KNECHT", "Фильтр масляный", unit, null, 1_000, null));

        // Client search by surname returns exactly that client, and a product search in lower case
        // finds the single product whose name starts with a capital.
        var found = await phone.Http.GetFromJsonAsync<List<ClientListItemDto>>("/api/clients?search=Кузнецов", PhoneProtocol.Json);
        Assert.Equal(client.Id, Assert.Single(found!).Id);
        var product = Assert.Single((await phone.Http.GetFromJsonAsync<List<ProductPickDto>>("/api/phone/products?search=фильтр", PhoneProtocol.Json))!);
        Assert.Equal(("OC 90", "шт"), (product.Article, product.Unit));

        var order = await phone.Host.Get<WorkOrderService>().AddWorkAsync(null, client.Id, null, "Осмотр", 50000);
        // Raw bytes are the request body and kind=damage is in the query; the answer echoes the
        // kind and the PC's photo list holds one Damage photo.
        var sent = await phone.Http.PostAsync($"/api/phone/orders/{order.Id}/photos?kind=damage", new ByteArrayContent([0xFF, 0xD8, 0xFF, 0xD9]));
        Assert.Equal("damage", (await sent.Content.ReadFromJsonAsync<PhotoDto>(PhoneProtocol.Json))!.Kind);
        Assert.Equal(PhotoKind.Damage, Assert.Single(await phone.Host.Get<OrderPhotoService>().ListAsync(order.Id)).Kind);
    }

    [Fact]
    public async Task Phone_booking_sees_posts_and_staff_on_shift_and_whose_number_it_is_with_the_named_car()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        // A post and one employee with a shift tomorrow are seeded, and the booking view for that
        // date lists both.
        await phone.Host.AddAsync(new Post { Name = "Подъёмник" });
        var master = await phone.Host.AddAsync(new Employee { FullName = "Петров Пётр" });
        var day = DateTime.Today.AddDays(1);
        await phone.Host.AddAsync(new WorkShift { EmployeeId = master, Date = day });
        var booking = await phone.Http.GetFromJsonAsync<BookingDto>($"/api/phone/booking?date={day:yyyy-MM-dd}", PhoneProtocol.Json);
        Assert.Equal(("Подъёмник", "Петров Пётр"), (Assert.Single(booking!.Posts).Name, Assert.Single(booking.OnShift).Name));

        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Иванов Иван", "+79161234567",
            null, null, null, null, null, null));
        // The client has two cars; the query names one of them by model in lower case.
        var vesta = await phone.Host.Get<CarService>().SaveAsync(new CarData(0, "Лада", "Веста", 2020, "А123ВС777", "", "", "", ""), client.Id);
        await phone.Host.Get<CarService>().SaveAsync(new CarData(0, "Киа", "Рио", 2018, "В456ОР777", "", "", "", ""), client.Id);
        // The plus of the number is sent encoded as %2B. The answer has the client once with both
        // cars and ToldCarId set to the named car.
        var owners = await phone.Http.GetFromJsonAsync<List<PhoneOwnerDto>>("/api/phone/owners?phone=%2B79161234567&car=веста", PhoneProtocol.Json);
        var owner = Assert.Single(owners!);
        Assert.Equal((client.Id, 2, vesta.Id), (owner.Id, owner.Cars.Count, owner.ToldCarId));
    }

    [Fact]
    public async Task Order_saved_from_the_phone_lands_in_the_base_with_the_executors_split_evenly()
    {
        await using var phone = await LinkedPhone.StartAsync();
        await phone.PairAsync();
        var client = await phone.Host.Get<ClientService>().SaveAsync(new ClientData(0, ClientType.Person, "Петров Пётр", "+79260001122",
            null, null, null, null, null, null));
        // Two employees are seeded; the order form lists the employees, and all listed ids become
        // executors of the one work.
        await phone.Host.AddAsync(new Employee { FullName = "Сидоров Сергей" });
        await phone.Host.AddAsync(new Employee { FullName = "Кузнецов Олег" });
        var oil = await phone.Host.Get<WorkCatalogService>().SaveAsync(new WorkData(0, "ТО", "Замена масла", 150000, true, null));
        var form = await phone.Http.GetFromJsonAsync<OrderFormDto>("/api/phone/order-form", PhoneProtocol.Json);
        var executors = form!.Employees.Select(e => e.Id).ToList();

        var sent = await phone.Http.PostAsJsonAsync("/api/phone/orders", new OrderSaveDto(0, null, client.Id, null, 120000, "Масло чёрное", null,
            [new WorkSaveDto(0, oil.Id, "Замена масла", 150000, 1000, null, executors)], []), PhoneProtocol.Json);
        var shown = (await sent.Content.ReadFromJsonAsync<OrderDto>(PhoneProtocol.Json))!;
        var order = await phone.Host.Get<WorkOrderService>().GetAsync(shown.Id);
        // The total equals the single work's 150000. The two executors get 50 percent each, and
        // the saved work is not flagged ComplexExecutors.
        Assert.Equal((150000L, "Масло чёрное", 120000), (order.Total, order.Complaint, order.Mileage));
        Assert.Equal([50m, 50m], order.Works[0].Executors.Select(e => e.SharePercent));
        Assert.False(Assert.Single(shown.Works).ComplexExecutors);
    }
}
