using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Fleet;

/// <summary>Настройки автопарков.</summary>
/// <param name="Pc">На базе: за каким компьютером ведут автопарки (null — без ограничения).</param>
/// <param name="Docs">Печать документов по автопарку: по нарядам или одним общим.</param>
/// <param name="Limit">Что делать, когда долг с нарядом перешёл лимит: запрет или предупреждение.</param>
/// <param name="CarsAtReception">Сначала завести машину в приёмку, а в автопарк добавлять уже оттуда.</param>
public sealed record FleetSettings(string? Pc, FleetDocsMode Docs, FleetLimitMode Limit, bool CarsAtReception)
{
    /// <summary>То же, что в свежей базе — записи «Fleet.Settings» ещё нет.</summary>
    public static readonly FleetSettings Default = new(null, FleetDocsMode.PerOrder,
        FleetLimitMode.Forbid, false);
}

/// <summary>Где, по правилам, сейчас работают с автопарками: нигде / здесь / на названном компьютере.</summary>
public sealed record FleetPlace(string? Pc, bool Here, bool Single, string ThisPc)
{
    /// <summary>Короткая форма для надписей: «на этом компьютере («А1»)», «на компьютере «Б2»».</summary>
    public string Text => Single ? "на этом компьютере"
        : Pc is null ? "на любом компьютере"
        : Here ? $"на этом компьютере («{Pc}»)" : $"на компьютере «{Pc}»";
}

/// <summary>Провести наряд нельзя: долг по договору с этим нарядом превысит лимит.
/// <see cref="CanOverride"/> говорит, можно ли провести после подтверждения.</summary>
public sealed class FleetLimitException(string message, bool canOverride) : ServiceException(message)
{
    /// <summary>Можно спросить подтверждение (<see cref="FleetLimitMode.Warn"/>).
    /// False — <see cref="FleetLimitMode.Forbid"/>.</summary>
    public bool CanOverride { get; } = canOverride;
}

/// <summary>Правила автопарков: где их ведут, договоры корпоративных клиентов, лимит долга
/// и срок оплаты.</summary>
public sealed class FleetRules(SettingsService settings, LicenseGate license, AppPaths paths,
                               ThisPc pc, IClock clock)
{
    /// <summary>Настройки автопарков; без записи или с испорченной записью — по умолчанию
    /// (испорченную запись сохраняют).</summary>
    public async Task<FleetSettings> SettingsAsync()
    {
        string? raw = await settings.GetAsync("Fleet.Settings");
        if (string.IsNullOrWhiteSpace(raw))
            return FleetSettings.Default;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<FleetSettings>(raw) ?? FleetSettings.Default;
        }
        catch (System.Text.Json.JsonException)
        {
            await settings.KeepBrokenAsync("Fleet.Settings", raw);
            return FleetSettings.Default;
        }
    }

    /// <summary>Где вести автопарки по выбранным правилам — для надписей и проверок. На не-базе
    /// ведут везде; на базе — только там, куда направлены.</summary>
    public async Task<FleetPlace> PlaceAsync()
    {
        FleetSettings s = await SettingsAsync();
        return Place(s);
    }

    /// <summary>То же без ещё одного чтения — когда настройки уже прочитаны.</summary>
    internal FleetPlace Place(FleetSettings s)
    {
        bool server = paths.IsServerBase;
        bool here = !server || s.Pc is null || string.Equals(s.Pc, pc.Name, StringComparison.OrdinalIgnoreCase);
        return new(server ? s.Pc : null, here, !server, pc.Name);
    }

    /// <summary>Действующий договор корпоративного клиента — последний по дате.
    /// Без права «fleet» или без договора возвращает <c>null</c>.</summary>
    internal async Task<FleetContract?> ContractAsync(AppDbContext db, int clientId)
    {
        if (!license.Works("fleet"))
            return null;
        return await db.FleetContracts.AsNoTracking()
            .Where(c => c.ClientId == clientId && c.IsActive && c.Client.Type == ClientType.Company)
            .OrderByDescending(c => c.Date).ThenByDescending(c => c.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>Долг по договору: неоплаченные остатки проведённых нарядов
    /// (<see cref="WorkOrderStatus.Closed"/>). Суммируется в памяти.</summary>
    internal static async Task<long> DebtAsync(AppDbContext db, int contractId)
    {
        var rows = await db.WorkOrders.AsNoTracking()
            .Where(o => o.ContractId == contractId && o.Status == WorkOrderStatus.Closed && o.Total > o.PaidTotal)
            .Select(o => new { o.Total, o.PaidTotal })
            .ToListAsync();
        return rows.Sum(r => r.Total - r.PaidTotal);
    }

    /// <summary>Договор принадлежит клиенту; закрытый наряд без полной оплаты проходит только так,
    /// что клиент берёт долг в пределах лимита — или с превышением, если так выбрано в настройках.</summary>
    internal async Task DemandCloseUnpaidAsync(AppDbContext db, WorkOrder order, bool overLimit)
    {
        long unpaid = order.Total - order.PaidTotal;
        if (order.ContractId is not { } contractId
            || await ContractAsync(db, order.ClientId) is not { } contract || contract.Id != contractId)
            throw new ServiceException(
                $"Провести без полной оплаты нельзя. К оплате ещё {Money.FormatRub(unpaid)}.");
        if (contract.DebtLimit is not { } limit)
            return;

        long debt = await DebtAsync(db, contractId) + unpaid;
        if (debt <= limit)
            return;

        FleetSettings s = await SettingsAsync();
        string message = $"Долг по договору № {contract.Number} с этим нарядом — {Money.FormatRub(debt)}, " +
                         $"лимит — {Money.FormatRub(limit)}.";
        if (s.Limit == FleetLimitMode.Forbid)
            throw new FleetLimitException(
                message + " Провести можно после оплаты долга или с бо́льшим лимитом в договоре.",
                false);
        if (!overLimit)
            throw new FleetLimitException(message + " Провести всё равно?", true);
    }

    /// <summary>Перед проведением наряд договора оплачивается из предоплаты клиента — как проведённые
    /// в <see cref="FleetService.PayDebtsAsync"/>. <c>true</c> — оплата добавлена.</summary>
    internal async Task<bool> PrepareCloseAsync(AppDbContext db, WorkOrder order)
    {
        if (order.ContractId is not { } contractId
            || await ContractAsync(db, order.ClientId) is not { } contract || contract.Id != contractId)
            return false;
        long pay = Math.Min(await PaymentService.BalanceAsync(db, order.ClientId), order.Total - order.PaidTotal);
        if (pay <= 0)
            return false;
        db.Payments.Add(new Payment
        {
            Date = clock.Now, Kind = PaymentKind.AdvanceOffset, ClientId = order.ClientId, WorkOrderId = order.Id,
            Amount = pay, Comment = "Оплата из предоплаты, договор № " + contract.Number,
        });
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>Новую машину клиента с действующим договором добавляют в разделе «Автопарки»,
    /// если в настройках не выбрано заводить машины через приёмку. <paramref name="toPark"/> —
    /// машину уже добавляют в парк.</summary>
    internal async Task DemandNewCarAsync(AppDbContext db, int clientId, bool toPark)
    {
        if (toPark || await ContractAsync(db, clientId) is not { } contract)
            return;
        FleetSettings s = await SettingsAsync();
        if (s.CarsAtReception)
            return;
        string? name = await db.Clients.AsNoTracking().Where(c => c.Id == clientId).Select(c => c.Name)
            .FirstOrDefaultAsync();
        FleetPlace place = Place(s);
        throw new ServiceException(
            $"«{name}» — автопарк по договору № {contract.Number}: новую машину в список парка добавляют в " +
            "разделе «Автопарки»" + (place.Single || place.Pc is null ? "" : " на компьютере «" + place.Pc + "»") +
            ". Если за ремонт платит водитель — оформите наряд на него как на частное лицо.");
    }

    /// <summary>Предельная дата оплаты: <paramref name="paymentDays"/> дней с даты закрытия наряда.</summary>
    public static DateTime DueDate(DateTime closed, int paymentDays)
        => closed.Date.AddDays(paymentDays);
}

/// <summary>Реквизиты договора корпоративного клиента.</summary>
/// <param name="DebtLimit">Лимит долга по договору; `null` — без лимита.</param>
/// <param name="IsActive">Действующий договор; недействующий при проведении нарядов не находят.</param>
public sealed record ContractData(int Id, int ClientId, string Number, DateTime Date, int PaymentDays,
    long? DebtLimit, bool IsActive, string Comment)
{
    public int? Version { get; init; }
}
