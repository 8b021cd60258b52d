/*
 * Core of the report service. It keeps the injected services and builds the fixed catalogue, where
 * each definition links a group, title, description, period kind and option captions to a delegate
 * that builds the table. The option index the user picks reaches the builders either cast to
 * TimeGrouping or compared with 1 as a flag. Shared helpers turn the chosen inclusive dates into a
 * half-open day range and into period text. They also split a range into day, week or month
 * buckets and caption each bucket.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Готовые отчёты. Все считаются по живым данным и показывают свежую картину.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Сколько строк за один заход берёт журнал действий в отчёт.</summary>
    const int AuditLimit = 100_000;

    /// <summary>
    /// The factory is used to open a separate context for each report call, disposed when that
    /// report finishes.
    /// </summary>
    readonly IDbContextFactory<AppDbContext> _dbFactory;
    readonly SalaryService _salary;
    readonly MoneyService _money;
    readonly Orders.WorkingHoursService _hours;
    readonly AuditService _audit;
    readonly IClock _clock;
    readonly SalaryPeriodsService _periods;
    /// <summary>
    /// Used for month names and weekday abbreviations in captions, independent of the machine's
    /// culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// The order must match the TimeGrouping values, because catalogue entries cast the option
    /// index to TimeGrouping and GroupingCaption indexes this array by it.
    /// </summary>
    static readonly string[] ByTime = ["По дням", "По неделям", "По месяцам"];

    const string PostedNote = "Учтены проведённые наряды — по дате проведения.";

    public ReportService(IDbContextFactory<AppDbContext> dbFactory, SalaryService salary, MoneyService money,
        Orders.WorkingHoursService hours, AuditService audit, IClock clock, SalaryPeriodsService periods)
    {
        _periods = periods;
        _dbFactory = dbFactory;
        _salary = salary;
        _money = money;
        _hours = hours;
        _audit = audit;
        _clock = clock;

        // Что умеет приложение, по группам и в том порядке, который нужен менеджеру при просмотре.
        Catalog =
        [
            new("Продажи и прибыль", "Выручка и прибыль",
                "Работы и запчасти, скидки, выручка, закупка запчастей и прибыль — по дням, неделям или месяцам.",
                ReportPeriodKind.Range, ByTime, p => RevenueAsync(p.From, p.To, (TimeGrouping)p.Option)),
            new("Продажи и прибыль", "Прибыль по нарядам",
                "Каждый проведённый наряд: выручка, закупка запчастей, прибыль и рентабельность. Двойной щелчок — открыть наряд.",
                ReportPeriodKind.Range, [], p => OrderProfitAsync(p.From, p.To)),
            new("Продажи и прибыль", "Средний чек и клиенты",
                "Количество нарядов, средний чек, новые и вернувшиеся клиенты.",
                ReportPeriodKind.Range, ByTime, p => CheckAndClientsAsync(p.From, p.To, (TimeGrouping)p.Option)),
            new("Продажи и прибыль", "Работы",
                "Что делаем чаще всего и на какую сумму — по работам или по группам работ.",
                ReportPeriodKind.Range, ["По работам", "По группам работ"], p => WorksAsync(p.From, p.To, p.Option == 1)),
            new("Продажи и прибыль", "Продажи запчастей",
                "Продано запчастей с закупкой и маржой — по товарам, группам или брендам.",
                ReportPeriodKind.Range, ["По товарам", "По группам товаров", "По брендам"], p => PartSalesAsync(p.From, p.To, p.Option)),
            new("Продажи и прибыль", "Скидки",
                "Сколько дали скидок и кому — по нарядам, клиентам или мастерам.",
                ReportPeriodKind.Range, ["По нарядам", "По клиентам", "По мастерам"], p => DiscountsAsync(p.From, p.To, p.Option)),
            new("Сотрудники", "Выработка механиков",
                "Сумма работ каждого исполнителя (его доля по полной цене, как в зарплате) — по сотрудникам или по их работам.",
                ReportPeriodKind.Range, ["По сотрудникам", "По сотрудникам и работам"], p => OutputAsync(p.From, p.To, p.Option == 1)),
            new("Сотрудники", "План / факт",
                "Выручка сервиса по работам за каждый месяц против плана из должности мастера, с прогнозом на текущий месяц.",
                ReportPeriodKind.Range, [], p => EmployeeRevenueAsync(p.From, p.To)),
            new("Сотрудники", "Зарплата: ведомость",
                "Начислено по видам, выплачено за период и долг перед каждым сотрудником на конец периода.",
                ReportPeriodKind.Range, [], p => SalarySheetAsync(p.From, p.To)),
            new("Сотрудники", "Зарплата: расшифровка",
                "Все строки начисления: наряды, особая оплата, доплаты до минимума, оклад, проценты мастера.",
                ReportPeriodKind.Range, [], p => SalaryDetailsAsync(p.From, p.To)),
            new("Сотрудники", "Особая оплата в нарядах",
                "Для проверки: где исполнителю поставили свой процент или свою сумму за работу — обычная оплата, особая, причина и кто поставил.",
                ReportPeriodKind.Range, [], p => SpecialPay(p.From, p.To)),
            new("Склад", "Остатки на дату",
                "Сколько товара было на складе на конец дня — в закупочных и продажных ценах.",
                ReportPeriodKind.Date, ["По товарам", "По группам товаров"], p => StockAtDateAsync(p.To, p.Option == 1)),
            new("Склад", "Движение товара",
                "На начало, приход, продано, списано, возвраты, инвентаризация и на конец периода.",
                ReportPeriodKind.Range, ["По товарам (количество)", "По группам товаров (по закупке, ₽)"], p => ProductMovementAsync(p.From, p.To, p.Option == 1)),
            new("Склад", "Неликвид",
                "Товар на складе, который не продавался заданное число дней.",
                ReportPeriodKind.None, [], p => DeadStockAsync(p.Days), NeedsDays: true),
            new("Склад", "Закупки по поставщикам",
                "Проведённые приходы: суммы по накладным, оплата наличными и безналом, возвраты поставщикам.",
                ReportPeriodKind.Range, ["По поставщикам", "По приходам"], p => PurchasesAsync(p.From, p.To, p.Option == 1)),
            new("Деньги", "Движение денег по кассам",
                "Каждая касса: на начало, пришло, ушло, на конец — итогом или по видам операций.",
                ReportPeriodKind.Range, ["Итоги по кассам", "По видам операций"], p => CashbookByPeriodAsync(p.From, p.To, p.Option == 1)),
            new("Деньги", "Расходы по статьям",
                "Расходы по статьям за период — итогом или каждой операцией.",
                ReportPeriodKind.Range, ["По статьям", "По операциям"], p => ExpensesAsync(p.From, p.To, p.Option == 1)),
            new("Клиенты", "Топ клиентов",
                "Клиенты по выручке за период: наряды, средний чек, первый и последний визит, как часто приезжают.",
                ReportPeriodKind.Range, [], p => TopClientsAsync(p.From, p.To)),
            new("Клиенты", "Звонки",
                "Звонки телефона приёмки: входящие, отвеченные, пропущенные. Перезвонили в течение 30 минут — звонок не потерян.",
                ReportPeriodKind.Range, ["По дням", "Потерянные звонки"], p => CallsByPeriodAsync(p.From, p.To, p.Option == 1)),
            new("Клиенты", "Загрузка постов",
                "Сколько часов каждый пост занят по записи от рабочего времени сервиса.",
                ReportPeriodKind.Range, [], p => PostLoadAsync(p.From, p.To)),
            new("Контроль", "Журнал действий",
                "Кто, что и когда сделал в программе за период.",
                ReportPeriodKind.Range, [], p => AuditLogAsync(p.From, p.To)),
        ];
    }

    /// <summary>
    /// Each definition's delegate receives the user's choices: From and To, the Option index into
    /// its captions, and Days for the dead-stock entry.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Catalog { get; }

    /// <summary>
    /// Taken from the injected clock rather than system time, truncated to midnight.
    /// </summary>
    DateTime Today => _clock.Now.Date;

    /// <summary>
    /// Only dates are compared and times are dropped. Example: 3 to 5 July gives a start of 3 July
    /// 00:00 and an end of 6 July 00:00, so queries filter with &lt; end. Equal dates give a
    /// one-day range, and an end before the start throws ServiceException.
    /// </summary>
    static (DateTime Start, DateTime End) Range(DateTime from, DateTime to)
    {
        if (to.Date < from.Date)
            throw new ServiceException("Конец периода раньше начала.");
        return (from.Date, to.Date.AddDays(1));
    }

    /// <summary>Период словами: «1 июля 2026» и «3–31 июля 2026».</summary>
    static string Period(DateTime from, DateTime to)
    {
        // Same day prints one full date; the same month and year prints the start day, a dash and
        // the full end date. Different years print two full dates; otherwise the year appears only
        // once, at the end.
        string Full(DateTime d) => d.ToString("d MMMM yyyy", Ru);
        if (from.Date == to.Date) return Full(from);
        if (from.Year == to.Year && from.Month == to.Month) return $"{from.Day}–{Full(to)}";
        if (from.Year != to.Year) return Full(from) + " – " + Full(to);
        return from.ToString("d MMMM", Ru) + " – " + Full(to);
    }

    /// <summary>Доля в процентах; при нулевом целом — пусто.</summary>
    static decimal? Share(long part, long whole) =>
        whole == 0 ? null : Math.Round((decimal)part * 100 / whole, 1, MidpointRounding.AwayFromZero);

    /// <summary>Начало корзины группировки: день, понедельник недели или первое число месяца.</summary>
    static DateTime BucketOf(DateTime moment, TimeGrouping grouping) => grouping switch
    {
        TimeGrouping.Week => moment.Date.AddDays(-(((int)moment.DayOfWeek + 6) % 7)),
        TimeGrouping.Month => RuDates.MonthStart(moment),
        _ => moment.Date,
    };

    /// <summary>
    /// Steps by one grouping unit. AddMonths from the first of a month stays on the first of the
    /// next month.
    /// </summary>
    static DateTime NextBucket(DateTime bucket, TimeGrouping grouping) => grouping switch
    {
        TimeGrouping.Week => bucket.AddDays(7),
        TimeGrouping.Month => bucket.AddMonths(1),
        _ => bucket.AddDays(1),
    };

    /// <summary>
    /// The first bucket may start before first: a week bucket goes back ((DayOfWeek + 6) % 7) days
    /// to Monday, so Sunday goes back 6 and Monday 0. Iteration continues while the bucket start is
    /// not after last, so a partly covered final week or month is still included.
    /// </summary>
    static IEnumerable<DateTime> Buckets(DateTime first, DateTime last, TimeGrouping grouping)
    {
        for (var bucket = BucketOf(first, grouping); bucket <= last; bucket = NextBucket(bucket, grouping))
            yield return bucket;
    }

    static string BucketCaption(DateTime bucket, TimeGrouping grouping, DateTime first, DateTime last)
    {
        switch (grouping)
        {
            case TimeGrouping.Week:
                // Week captions are clipped to the range, so a week starting before first shows
                // first, and one running past last ends at last. If clipping leaves a single day,
                // only that date is printed.
                var a = bucket < first ? first : bucket;
                var b = bucket.AddDays(6) > last ? last : bucket.AddDays(6);
                return a == b ? $"{a:dd.MM.yyyy}" : $"{a:dd.MM} — {b:dd.MM.yyyy}";
            case TimeGrouping.Month:
                return RuDates.MonthTitle(bucket);
            default:
                // Day buckets show the date followed by the abbreviated weekday in Russian.
                return $"{bucket:dd.MM.yyyy}, {bucket.ToString("ddd", Ru)}";
        }
    }

    /// <summary>
    /// Lower-cased option caption for use inside headings. It works only for enum values 0 to 2,
    /// the length of ByTime.
    /// </summary>
    static string GroupingCaption(TimeGrouping grouping) => ByTime[(int)grouping].ToLower(Ru);
}
