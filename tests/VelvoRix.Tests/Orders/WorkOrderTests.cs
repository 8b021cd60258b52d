/*
 * Tests work orders end to end on a bare host. It saves, pays and closes an order that writes off
 * parts and accrues salary, then reopens it. Other tests merge an intake filled on two computers,
 * refuse to close with parts short, and set the first order number. They also turn an appointment
 * into an order, read the car history and check working hours. SetupAsync seeds the client, car,
 * product and mechanic the tests share, and ReceiveAsync puts the product in stock when a test
 * needs it.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;

namespace VelvoRix.Tests.Orders;

public sealed class WorkOrderTests
{
    /// <summary>
    /// Carries the host, the ids of the seeded records and the clock time taken at setup, for the
    /// helpers below.
    /// </summary>
    private sealed record Setup(TestHost Shop, int ClientId, int CarId, int ProductId, int MechanicId, DateTime Now);

    /// <summary>Клиент с машиной, механик на 40 % от работ и масляный фильтр в прайсе — без прихода.</summary>
    private static async Task<Setup> SetupAsync(TestHost shop)
    {
        var now = shop.Get<IClock>().Now;
        var client = await shop.Get<ClientService>().SaveAsync(
            new ClientData(0, ClientType.Person, "Иванов Иван", "+79123456789", null, null, null, null, null, null));
        var car = await shop.Get<CarService>().SaveAsync(new CarData(0, "Kia", "Rio", 2018, "А123ВС96", "", "", "", ""), client.Id);
        // Takes the first unit in the reference list for the product.
        var unit = (await shop.Get<NamedReferenceService<Unit>>().ListAsync()).First();
        var product = await shop.Get<ProductService>().SaveAsync(
            new ProductData(0, "OC90", "Mahle", "Фильтр масляный", unit.Id, null, null, null));
        var position = await shop.Get<PositionService>().SaveAsync(
            new PositionData(0, "Механик", PayScheme.PercentOfWorks, 40m, null, null, null));
        var mechanic = await shop.Get<EmployeeService>().SaveAsync(
            new EmployeeData(0, "Сидоров Семён", null, position.Id, true, false, null));
        return new Setup(shop, client.Id, car.Id, product.Id, mechanic.Id, now);
    }

    /// <summary>
    /// Posts one receipt of the given quantity from a new supplier, paid cashless, so that the
    /// quantity counts as stock.
    /// </summary>
    private static async Task ReceiveAsync(Setup s, long quantity)
    {
        var supplier = await s.Shop.Get<SupplierService>().SaveAsync(new SupplierData(0, "Росско", null, null, null, null, null));
        var receipts = s.Shop.Get<ReceiptService>();
        var receipt = await receipts.SaveAsync(new ReceiptData(0, s.Now, supplier.Id, "1", null,
            [new ReceiptLineData(s.ProductId, quantity, 40_000)]));
        await receipts.PostAsync(receipt.Id, SupplierPaymentData.Cashless);
    }

    /// <summary>
    /// One work line of 100000 done wholly by the mechanic and one part line of 60000 for the
    /// product give the order total of 160000.
    /// </summary>
    private static WorkOrderData Order(Setup s, string? recommendations = null) => new(0, s.Now, s.ClientId, s.CarId, 52_000,
        "Замена масла", recommendations, 0, 0, null,
        [new WorkLineData(0, null, "Замена масла ДВС", 100_000, 100_000, 1000, [new ExecutorData(s.MechanicId, 100)])],
        [new PartLineData(0, s.ProductId, 1000, 60_000, true)]);

    [Fact]
    public async Task Order_is_saved_posted_with_parts_written_off_and_salary_accrued_then_reopened()
    {
        await using var shop = await TestHost.StartAsync();
        var s = await SetupAsync(shop);
        // Receives 2000 against the 1000 the order needs.
        await ReceiveAsync(s, 2000);
        var orders = shop.Get<WorkOrderService>();

        var order = await orders.SaveAsync(Order(s));
        Assert.Equal(160_000, order.Total);
        var payments = shop.Get<PaymentService>();
        var bank = (await payments.CashAccountsAsync()).First(a => a.Type == CashAccountType.Bank);
        await payments.AddAsync(order.Id, 160_000, bank.Id, null);
        await orders.CloseAsync(order.Id);

        Assert.Equal(WorkOrderStatus.Closed, (await orders.GetAsync(order.Id)).Status);
        var stock = Assert.Single(await shop.Get<ProductService>().StockOfAsync([s.ProductId]));
        // Closing writes off the 1000 and releases its reserve, leaving 2000 − 1000 = 1000 in
        // stock and nothing reserved.
        Assert.Equal((1000, 0), (stock.Stock, stock.Reserved));
        var salary = await shop.Get<SalaryService>().PeriodAsync(s.Now.Date, s.Now.Date);
        // The mechanic's position pays 40 % of works, and 40 % of 100000 is 40000.
        Assert.Equal(40_000, salary.Rows.Single(r => r.Employee.Id == s.MechanicId).Lines
            .Where(l => l.WorkOrderId == order.Id).Sum(l => l.Amount));

        await orders.ReopenAsync(order.Id);
        Assert.NotEqual(WorkOrderStatus.Closed, (await orders.GetAsync(order.Id)).Status);
        stock = Assert.Single(await shop.Get<ProductService>().StockOfAsync([s.ProductId]));
        // Reopening returns the part to stock and reserves it again for the order.
        Assert.Equal((2000, 1000), (stock.Stock, stock.Reserved));
    }

    [Fact]
    public void Intake_filled_on_two_computers_is_merged_field_by_field()
    {
        var opened = new WorkOrderData(7, new DateTime(2026, 5, 13), 1, null, null, "Замена масла", null, 0, 0, null, [], []);

        // Both sides start from the same opened order: one fills the second intake field and the
        // other the third, and the merge keeps both.
        var merged = OrderMerge.Merge(opened,
            opened with { Intake = new IntakeData(null, "запаска", null, null) },
            opened with { Intake = new IntakeData(null, null, "скол на капоте", null) }, _ => true);

        Assert.Equal(new IntakeData(null, "запаска", "скол на капоте", null), merged.Order.Intake);
        // TakenFromThere names the field taken from the side passed third.
        Assert.Equal(["Повреждения и дефекты"], merged.TakenFromThere);
    }

    [Fact]
    public async Task Posting_with_parts_not_in_stock_is_refused()
    {
        await using var shop = await TestHost.StartAsync();
        var s = await SetupAsync(shop);
        var orders = shop.Get<WorkOrderService>();
        var order = await orders.SaveAsync(Order(s));

        // No receipt was posted, so the part is short from the moment the order is saved.
        Assert.True((await orders.GetAsync(order.Id)).HasShortage);
        var refused = await Assert.ThrowsAsync<ServiceException>(() => orders.CloseAsync(order.Id));
        Assert.Contains("не все запчасти оприходованы", refused.Message);
    }

    [Fact]
    public async Task Order_numbers_start_from_the_first_number_set_before_the_first_order()
    {
        await using var shop = await TestHost.StartAsync();
        var numbers = shop.Get<OrderNumberService>();
        // Set before SetupAsync, which creates no orders, so no order exists yet.
        await numbers.SetFirstAsync(1500);
        var s = await SetupAsync(shop);

        var order = await shop.Get<WorkOrderService>().SaveAsync(Order(s));

        Assert.Equal(1500, order.Id);
        // Once an order exists, the first number can no longer be set.
        Assert.False(await numbers.CanSetAsync());
        await Assert.ThrowsAsync<ServiceException>(() => numbers.SetFirstAsync(2000));
    }

    [Fact]
    public async Task Appointment_is_booked_on_a_post_moved_and_becomes_an_order()
    {
        await using var shop = await TestHost.StartAsync();
        var s = await SetupAsync(shop);
        var posts = shop.Get<NamedReferenceService<Post>>();
        var lift = await posts.SaveAsync(0, "Подъёмник", p => p.IsActive = true);
        var pit = await posts.SaveAsync(0, "Яма", p => p.IsActive = true);
        var appointments = shop.Get<AppointmentService>();
        // Ten in the morning of the next day.
        var start = s.Now.Date.AddDays(1).AddHours(10);

        var booked = await appointments.SaveAsync(new AppointmentData(0, lift.Id, start, 60, s.ClientId, s.CarId,
            null, null, null, "Стук спереди", null));
        // Moves the booking to the other post two hours later.
        await appointments.MoveAsync(booked.Id, pit.Id, start.AddHours(2), 90, null);
        var order = await appointments.CreateOrderAsync(booked.Id, s.Now);

        var moved = await appointments.GetAsync(booked.Id);
        // The order keeps the booking's client, car and complaint, and the booking points back at
        // the order. A second order from the same booking is refused.
        Assert.Equal((pit.Id, start.AddHours(2), order.Id), (moved.PostId, moved.Start, moved.WorkOrderId));
        Assert.Equal((s.ClientId, s.CarId, "Стук спереди"), (order.ClientId, order.CarId, order.Complaint));
        await Assert.ThrowsAsync<ServiceException>(() => appointments.CreateOrderAsync(booked.Id, s.Now));
    }

    [Fact]
    public async Task Recommendation_of_the_last_order_shows_in_the_cars_history()
    {
        await using var shop = await TestHost.StartAsync();
        var s = await SetupAsync(shop);
        var order = await shop.Get<WorkOrderService>().SaveAsync(Order(s, "Заменить передние колодки"));

        var history = await shop.Get<CarHistoryService>().ForCarAsync(s.CarId);

        var recommendation = Assert.Single(history.Recommendations);
        // The order was only saved, not closed, yet its recommendation shows as open and it counts
        // as the last order for the engine oil item.
        Assert.Equal((order.Id, "Заменить передние колодки", true), (recommendation.OrderId, recommendation.Text, recommendation.IsOpen));
        var oil = history.Maintenance.Single(m => m.Item.Name.StartsWith("Масло ДВС"));
        Assert.Equal((MaintenanceDue.Ok, order.Id), (oil.Due, oil.LastOrderId));
    }

    [Fact]
    public async Task Working_hours_with_closing_before_opening_are_refused()
    {
        await using var shop = await TestHost.StartAsync();
        var hours = shop.Get<WorkingHoursService>();

        // Closing at 9 before opening at 18 is refused. A valid Monday is then saved and read
        // back.
        await Assert.ThrowsAsync<ServiceException>(() => hours.SaveAsync(
            [new DaySchedule(DayOfWeek.Monday, true, TimeSpan.FromHours(18), TimeSpan.FromHours(9))]));
        await hours.SaveAsync([new DaySchedule(DayOfWeek.Monday, true, TimeSpan.FromHours(8), TimeSpan.FromHours(17))]);
        Assert.Equal(TimeSpan.FromHours(8), (await hours.GetAsync()).Days.Single(d => d.Day == DayOfWeek.Monday).Open);
    }
}
