/*
 * Builds one shared shop database for the report tests by driving the real services rather than
 * writing report rows directly, so each report reads documents posted the way the program posts
 * them. InitializeAsync first adds reference rows straight into the database. It then moves the
 * shared clock eight days back and posts two supplier receipts. Next it steps forward to post a
 * work order a week before the final day and another on it. Money is in kopecks and quantities in
 * thousandths, so 50_000 is 500 ₽ and 5_000 is five pieces.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;

namespace VelvoRix.Tests.Reports;

/// <summary>Часы теста: время переводится рукой.</summary>
public sealed class ShopClock : IClock
{
    /// <summary>
    /// Services resolve this instance as IClock, so setting Now dates every document created
    /// afterwards.
    /// </summary>
    public DateTime Now { get; set; } = new(2026, 3, 9, 10, 0, 0);
}

/// <summary>
/// Программа на новой базе (службы как в App), заполненная через службы: два прихода масла от поставщика (по 5 шт по 500 ₽,
/// безнал и из кассы, куда внесли 2 500 ₽),
/// неделю назад — наряд на работу 1 500 ₽, сегодня — наряд на работу 1 500 ₽ и 4 шт масла по 800 ₽; оба оплачены наличными и проведены.
/// </summary>
public sealed class ReportShop : IAsyncLifetime
{
    private TestHost _host = null!;

    public ShopClock Clock { get; } = new();
    /// <summary>
    /// Tests measure their periods back from this day; InitializeAsync leaves the clock on the day
    /// it started from.
    /// </summary>
    public DateTime Today => Clock.Now.Date;
    public int ClientId { get; private set; }

    public T Get<T>() where T : notnull => _host.Get<T>();

    public async Task InitializeAsync()
    {
        // Registering the shared clock as the singleton IClock is what lets the seeding below
        // backdate documents by moving Clock.Now.
        _host = await TestHost.StartAsync(s => s.AddSingleton<IClock>(Clock));

        int unit, supplier, mechanic;
        await using (var db = Get<IDbContextFactory<AppDbContext>>().CreateDbContext())
        {
            db.Organizations.Add(new Organization { Name = "ООО «Автопост»", Inn = "7707083893", Kpp = "770701001", Address = "Москва", VatMode = VatMode.Rate22 });
            var client = db.Clients.Add(new Client { Name = "Иванов Иван", Type = ClientType.Person, Phone = "+79161234567" }).Entity;
            var seller = db.Suppliers.Add(new Supplier { Name = "Автодок", Inn = "7701234567" }).Entity;
            var employee = db.Employees.Add(new Employee { FullName = "Сидоров Сидор", IsActive = true }).Entity;
            // Ids are assigned on save, so they can be read only after this call.
            await db.SaveChangesAsync();
            (ClientId, supplier, mechanic) = (client.Id, seller.Id, employee.Id);
            // The unit is not added here; the host's database must already hold a "шт" row, or
            // FirstAsync throws.
            unit = (await db.Units.FirstAsync(u => u.Name == "шт")).Id;
        }

        var oil = (await Get<ProductService>().SaveAsync(new ProductData(0, "5W40-1", "Shell", "Масло моторное", unit, "Масла", null, null))).Id;
        Clock.Now = Clock.Now.AddDays(-8);
        var desk = await DeskAsync();
        // The 2 500 ₽ put in the cash desk exactly covers the second receipt, 5 × 500 ₽, which is
        // paid in cash below.
        await Get<MoneyService>().DepositAsync(desk, 250_000, null);
        var receipts = Get<ReceiptService>();
        // The first receipt is cashless and the second is paid from the cash desk.
        foreach (var (number, payment) in new[] { ("77", SupplierPaymentData.Cashless), ("78", new SupplierPaymentData(SupplierPaymentMethod.Cash, desk)) })
        {
            var receipt = await receipts.SaveAsync(new ReceiptData(0, Clock.Now, supplier, number, null, [new ReceiptLineData(oil, 5_000, 50_000)]));
            await receipts.PostAsync(receipt.Id, payment);
        }

        // Seven days before the final day: an order with only the 1 500 ₽ work, which the report
        // tests see as the previous week's same day.
        Clock.Now = Clock.Now.AddDays(1);
        await PostAsync(mechanic, []);
        Clock.Now = Clock.Now.AddDays(7);
        // Final day: 1 500 ₽ of work plus 4 × 800 ₽ of oil, a 4 700 ₽ order that uses four of the
        // ten pieces received.
        await PostAsync(mechanic, [new PartLineData(0, oil, 4_000, 80_000, true)]);
    }

    private async Task PostAsync(int mechanic, IReadOnlyList<PartLineData> parts)
    {
        var orders = Get<WorkOrderService>();
        // One work line at 1 500 ₽ with quantity one, credited to the mechanic.
        var order = await orders.SaveAsync(new WorkOrderData(0, Clock.Now, ClientId, null, null, "ТО", null, 0, 0, null,
            [new WorkLineData(0, null, "Замена масла", 150_000, 150_000, 1_000, [new ExecutorData(mechanic, 100)])], parts));
        // The order is paid in full from the cash desk before it is closed.
        await Get<PaymentService>().AddAsync(order.Id, order.Total, await DeskAsync(), null);
        await orders.CloseAsync(order.Id);
    }

    private async Task<int> DeskAsync()
    {
        await using var db = Get<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // Takes the first cash-type account; the seeded database is expected to hold one.
        return await db.CashAccounts.Where(c => c.Type == CashAccountType.Cash).Select(c => c.Id).FirstAsync();
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();
}
