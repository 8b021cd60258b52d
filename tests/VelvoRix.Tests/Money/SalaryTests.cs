/*
 * Tests the salary from one closed order split between an executor paid a percentage of works and
 * one paid per norm hour, then a salary payout that is canceled. Employees and their positions go
 * straight into the database, because the order refers to them by id.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;

namespace VelvoRix.Tests.Money;

public sealed class SalaryTests
{
    [Fact]
    public async Task Salary_for_a_period_follows_the_pay_terms_of_each_executor()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        int byPercent, byHour;
        await using (var db = shop.Db())
        {
            var percent = new Employee { FullName = "Сидоров Семён", Position = new Position { Name = "Слесарь", PayScheme = PayScheme.PercentOfWorks, WorkPercent = 40 } };
            var hourly = new Employee { FullName = "Кузнецов Кирилл", Position = new Position { Name = "Моторист", PayScheme = PayScheme.PerHour, HourPay = 60000 } };
            db.Employees.AddRange(percent, hourly);
            await db.SaveChangesAsync();
            (byPercent, byHour) = (percent.Id, hourly.Id);
        }

        var orders = shop.Get<WorkOrderService>();
        // Amounts are in hundredths, so HourPay 60000 is 600 per hour. NormHours is in thousandths
        // of an hour.
        var order = await orders.SaveAsync(new WorkOrderData(0, DateTime.Now, shop.ClientId, null, null, "Стучит спереди", null, 0, 0, null,
            [new(0, null, "Диагностика подвески", 100000, 100000, 1000, [new ExecutorData(byPercent, 100)]),
             new(0, null, "Замена колодок", 200000, 200000, 1000, [new ExecutorData(byPercent, 50), new ExecutorData(byHour, 50)], NormHours: 1500, HourRate: 133333)], []));
        await shop.Get<PaymentService>().AddAsync(order.Id, 300000, await shop.DeskAsync(CashAccountType.Cash), null);
        await orders.CloseAsync(order.Id);

        // The period runs from yesterday to today, so it takes in the order closed just above.
        var period = await shop.Get<SalaryService>().PeriodAsync(DateTime.Today.AddDays(-1), DateTime.Today);

        // 40 % от 100 000 и от своей половины 200 000; 0,75 н/ч (половина 1,5) × 600 ₽.
        Assert.Equal(80000, period.Rows.Single(r => r.Employee.Id == byPercent).Total);
        Assert.Equal(45000, period.Rows.Single(r => r.Employee.Id == byHour).Total);

        // Удалённая выплата возвращает деньги в кассу и долг перед сотрудником.
        var money = shop.Get<MoneyService>();
        var desk = await shop.DeskAsync(CashAccountType.Cash);
        var payout = await money.PaySalaryAsync(byPercent, desk, 30000, isAdvance: false, null);
        // Paying 30000 of the 80000 earned leaves a debt of 50000.
        Assert.Equal(50000, await shop.Get<SalaryService>().DebtAsync(byPercent));
        await money.CancelOperationAsync(payout.Id, "Выдали не тому");
        Assert.Equal(80000, await shop.Get<SalaryService>().DebtAsync(byPercent));
        // The desk holds just the 300000 paid for the order, because the canceled payout no longer
        // counts.
        Assert.Equal(300000, (await money.BalancesAsync()).Single(b => b.Account.Id == desk).Balance);
    }
}
