/*
 * Manages workshop appointments on posts. Each call opens its own short-lived database context
 * from the factory, loads or changes appointment rows, and saves once. Read methods return
 * untracked entities with their post, and in some cases client, car and employee, attached. Most
 * write methods first demand reception rights from the session. The methods that call CheckOwn let
 * a limited session change only appointments created by its own employee. Creating a work order
 * goes through WorkOrderService, and the new order's id is then stored on the appointment.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>Записи клиентов на посты: карточки, перенос, отмена и наряды по записям.</summary>
public sealed class AppointmentService(IDbContextFactory<AppDbContext> dbFactory,
    WorkOrderService orders, UserSession session)
{
    /// <summary>Состав и деньги нарядов — для карточек записей.</summary>
    public async Task<Dictionary<int, AppointmentOrderInfo>> OrdersOfAsync(IEnumerable<int> orderIds)
    {
        // Duplicate ids are dropped, and an empty input returns an empty dictionary without
        // opening a context. Ids that are not in the database get no key in the result.
        var ids = orderIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, AppointmentOrderInfo>();
        await using var db = await dbFactory.CreateDbContextAsync();
        var list = await db.WorkOrders.AsNoTracking()
            .Include(o => o.Works).Include(o => o.Parts).ThenInclude(p => p.Product)
            .Where(o => ids.Contains(o.Id)).ToListAsync();
        // Each order becomes a card. Works and parts keep their SortOrder, and a part with no
        // loaded product gets a fallback name. Parts with a positive Shortage are marked as
        // awaited unless the order is closed. The last value is the unpaid remainder, floored at
        // zero: a total of 5000 with 6000 paid gives 0.
        return list.ToDictionary(o => o.Id, o => new AppointmentOrderInfo(o.Id, o.Status,
            o.Works.OrderBy(w => w.SortOrder).Select(w => w.Name + Times(w.Quantity)).ToList(),
            o.Parts.OrderBy(p => p.SortOrder).Select(p => (p.Product?.Name ?? "Товар") + Times(p.Quantity)
                + (o.Status != WorkOrderStatus.Closed && p.Shortage > 0 ? " — ждём" : "")).ToList(),
            o.Total, Math.Max(0, o.Total - o.PaidTotal)));
    }

    /// <summary>
    /// A quantity of exactly 1000 shows the bare name; any other quantity is appended as a
    /// multiplier formatted by Qty.Format.
    /// </summary>
    private static string Times(long quantity) => quantity == 1000 ? "" : " × "
        + VelvoRix.Services.Stock.Qty.Format(quantity);

    /// <summary>
    /// Passes for any session that is not limited. Under a limited session it throws unless the
    /// appointment's CreatedById equals the session's employee. It must run on the loaded
    /// appointment before any field is changed.
    /// </summary>
    private void CheckOwn(Appointment appointment)
    {
        if (!session.IsLimited) return;
        if (appointment.CreatedById != session.EmployeeId)
            throw new ServiceException("Эту запись сделал другой мастер — при урезанном входе её можно только смотреть.");
    }

    /// <summary>Записи, попадающие в окно <paramref name="from"/>–<paramref name="to"/>.</summary>
    public async Task<List<Appointment>> ListAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The query bounds only Start, reaching back one day before the window so that earlier
        // appointments still running into it are fetched. That day matches the 1440-minute cap on
        // duration that the save and move methods enforce.
        var list = await db.Appointments.AsNoTracking()
            .Include(a => a.Post).Include(a => a.Client).Include(a => a.Car).Include(a => a.Employee)
            .Where(a => !a.IsCanceled && a.Start < to && a.Start >= from.AddDays(-1))
            .OrderBy(a => a.Start).ToListAsync();
        // Overlap is finished in memory against End. For a window starting at 09:00, an
        // appointment that ends at 09:30 stays in the list, while one that ends exactly at 09:00
        // is dropped.
        return list.Where(a => a.End > from).ToList();
    }

    public async Task<Appointment> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // A canceled appointment is reported as not found, the same as a missing one.
        return await db.Appointments.AsNoTracking()
            .Include(a => a.Post).Include(a => a.Client).Include(a => a.Car).Include(a => a.Employee)
            .FirstOrDefaultAsync(a => a.Id == id && !a.IsCanceled)
            ?? throw new ServiceException("Запись не найдена — её отменили или удалили.");
    }

    public async Task<Appointment> SaveAsync(AppointmentData data)
    {
        session.DemandReception("записывать на ремонт");
        // The duration must be between 5 and 1440 minutes inclusive; MoveAsync checks the same
        // bounds.
        if (data.DurationMinutes is < 5 or > 1440)
            throw new ServiceException("Длительность — от 5 минут до суток.");
        // The client is either linked by id or given only by name, and one of the two is required.
        if (data.ClientId == null && string.IsNullOrWhiteSpace(data.ClientName))
            throw new ServiceException("Выберите клиента из базы или впишите, как его зовут.");

        await using var db = await dbFactory.CreateDbContextAsync();
        var post = await db.Posts.FindAsync(data.PostId) ?? throw new ServiceException("Выберите пост.");
        if (!post.IsActive)
            throw new ServiceException($"Пост «{post.Name}» не работает.");
        // The employee is optional, but when one is given it must exist and be active. The
        // property pattern also rejects a null lookup result.
        if (data.EmployeeId is int employeeId
            && (await db.Employees.FindAsync(employeeId) is not { IsActive: true }))
            throw new ServiceException("Исполнитель не найден или уже не работает.");
        if (data.WorkOrderId is int orderId && await db.WorkOrders.FindAsync(orderId) is null)
            throw new ServiceException("Заказ-наряд не найден.");

        // An Id of 0 adds a new row. Any other Id loads the existing tracked row, so the
        // assignments below are saved as an update.
        var appointment = data.Id == 0
            ? db.Appointments.Add(new Appointment()).Entity
            : await db.Appointments.FindAsync(data.Id) ?? throw new ServiceException("Запись не найдена.");
        db.ExpectVersion(appointment, data.Version);
        // Only existing appointments go through the ownership check; new ones skip it.
        if (data.Id != 0) CheckOwn(appointment);

        appointment.PostId = data.PostId;
        appointment.Start = data.Start;
        appointment.DurationMinutes = data.DurationMinutes;
        appointment.ClientId = data.ClientId;
        appointment.CarId = data.CarId;
        // Clean turns blank text into null and trims everything else.
        appointment.ClientName = Clean(data.ClientName);
        appointment.Phone = PhoneFormatter.Format(data.Phone);
        appointment.CarText = Clean(data.CarText);
        appointment.Reason = Clean(data.Reason);
        appointment.EmployeeId = data.EmployeeId;
        // A null WorkOrderId leaves an existing link in place, so saving the form never unlinks an
        // order.
        if (data.WorkOrderId is int) appointment.WorkOrderId = data.WorkOrderId;
        await db.SaveChangesAsync();
        return appointment;
    }

    /// <summary>Перетаскивание по расписанию: новый пост, время и, если задано, исполнитель.</summary>
    public async Task MoveAsync(int id, int postId, DateTime start, int durationMinutes, int? employeeId)
    {
        session.DemandReception("переносить запись");
        if (durationMinutes is < 5 or > 1440) throw new ServiceException("Длительность — от 5 минут до суток.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var appointment = await db.Appointments.FindAsync(id) ?? throw new ServiceException("Запись не найдена.");
        CheckOwn(appointment);
        var post = await db.Posts.FindAsync(postId);
        if (post == null || !post.IsActive) throw new ServiceException("Пост не найден или не работает.");
        if (employeeId is int employee
            && (await db.Employees.FindAsync(employee) is not { IsActive: true }))
            throw new ServiceException("Исполнитель не найден или уже не работает.");

        appointment.PostId = post.Id;
        appointment.Start = start;
        appointment.DurationMinutes = durationMinutes;
        // Unlike SaveAsync, a null employeeId here clears the assigned employee.
        appointment.EmployeeId = employeeId;
        await db.SaveChangesAsync();
    }

    public async Task<List<Appointment>> ForOrderAsync(int orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var list = await db.Appointments.AsNoTracking().Include(a => a.Post)
            .Where(a => a.WorkOrderId == orderId && !a.IsCanceled).ToListAsync();
        // Sorted newest first in memory, after loading.
        return list.OrderByDescending(a => a.Start).ToList();
    }

    /// <summary>Неотменённые записи машины начиная с указанного дня.</summary>
    public async Task<List<Appointment>> ForCarFromAsync(int carId, DateTime from)
    {
        // Start is compared with midnight of the given day, so appointments earlier on that same
        // day are included.
        var day = from.Date;
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.Appointments.AsNoTracking().Include(a => a.Post)
            .Where(a => a.CarId == carId && !a.IsCanceled && a.Start >= day)
            .OrderBy(a => a.Start).ToListAsync();
    }

    /// <summary>Связать запись с нарядом вручную — когда наряд на этот ремонт уже есть, а запись
    /// заводилась отдельно. <c>CreateOrderAsync</c> создаёт новый наряд; этот метод подсоединяет существующий.</summary>
    public async Task LinkOrderAsync(int id, int orderId)
    {
        session.DemandReception("связывать запись с нарядом");
        await using var db = await dbFactory.CreateDbContextAsync();
        var appointment = await db.Appointments.FindAsync(id) ?? throw new ServiceException("Запись не найдена.");
        CheckOwn(appointment);
        if (await db.WorkOrders.FindAsync(orderId) is null)
            throw new ServiceException("Заказ-наряд не найден.");
        // Replaces any existing link without a check, whereas CreateOrderAsync refuses when a link
        // already exists.
        appointment.WorkOrderId = orderId;
        await db.SaveChangesAsync();
    }

    public async Task CancelAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Needs both the general permission and reception rights, but does no ownership check. An
        // appointment that is already canceled is found and saved as canceled again.
        session.Demand("отменять запись");
        session.DemandReception("отменять запись");
        var appointment = await db.Appointments.FindAsync(id) ?? throw new ServiceException("Запись не найдена.");
        appointment.IsCanceled = true;
        await db.SaveChangesAsync();
    }

    /// <summary>Создать заказ-наряд на ремонт по записи и привязать её к нему.</summary>
    public async Task<WorkOrder> CreateOrderAsync(int id, DateTime now)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var appointment = await db.Appointments.FindAsync(id) ?? throw new ServiceException("Запись не найдена.");
        CheckOwn(appointment);
        // An appointment can lead to at most one order made through this method.
        if (appointment.WorkOrderId is int existing)
            throw new ServiceException($"По этой записи уже открыт наряд № {appointment.WorkOrderId}.");
        // Наряд заводится только на клиента из базы, а не на записанного со слов.
        if (appointment.ClientId is not int clientId)
            throw new ServiceException("В записи клиент только со слов. Выберите клиента из базы "
                + "(или добавьте его) в карточке записи.");
        // The order is saved by WorkOrderService on its own path before the link is saved in this
        // context, in two separate saves. It carries the appointment's reason as the complaint, or
        // an empty string, and has no works, parts or discounts.
        var order = await orders.SaveAsync(new WorkOrderData(
            0, now, clientId, appointment.CarId,
            Mileage: null, Complaint: appointment.Reason ?? "", Recommendations: null,
            WorksDiscountPercent: 0, PartsDiscountPercent: 0, Comment: null, Works: [], Parts: []));
        appointment.WorkOrderId = order.Id;
        await db.SaveChangesAsync();
        return order;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input; otherwise returns the trimmed text.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
