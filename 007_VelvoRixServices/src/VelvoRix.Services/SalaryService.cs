/*
 * Computes employee pay for a date range and each employee's running debt, with all money held as
 * long values in kopecks. PeriodAsync drives the flow: it finds the first settlement month that
 * has any data, asks LinesAsync for accrual lines over both the requested range and all history
 * before it, and subtracts cash payouts from PaidAsync to get the debt. LinesAsync splits days
 * into settlement-month segments through SegmentsAsync, which loads each month's closed orders,
 * shifts and charged shortages once into a per-call Cache. It then cuts each segment at pay-terms
 * change dates, so Lines prices every piece under one set of terms. Lines picks the scheme, and
 * AddSalary, AddShiftMinimum and SpecialLines add salary, minimum top-ups and special-pay
 * differences.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services;

/// <summary>
/// Начисления сотрудникам за период: посчитанное из нарядов, оклада и смен за вычетом недостач из
/// пересменок; долг с учётом выплат из кассы. Деньги в копейках, месяцы — расчётные
/// (<see cref="SalaryCalendar"/>), условия оплаты действуют с даты их изменения.
/// </summary>
public sealed class SalaryService
{
    /// <summary>
    /// Each public call opens and disposes its own context from this factory, so the service keeps
    /// no database state between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IClock _clock;
    private readonly SalaryPeriodsService _periods;
    private readonly WorkingHoursService _workingHours;

    public SalaryService(
        IDbContextFactory<AppDbContext> dbFactory,
        IClock clock,
        SalaryPeriodsService periods,
        WorkingHoursService workingHours)
    {
        _dbFactory = dbFactory;
        _clock = clock;
        _periods = periods;
        _workingHours = workingHours;
    }

    /// <summary>Начисления за период (включительно): по строкам на сотрудника.</summary>
    public async Task<SalaryPeriodView> PeriodAsync(DateTime from, DateTime to)
    {
        // Only calendar dates matter, so the time of day is dropped from both bounds before the
        // order check.
        from = from.Date;
        to = to.Date;
        if (to < from)
        {
            throw new ServiceException("Конец периода раньше начала.");
        }

        // This one context serves every query of the call, including the month loads made through
        // the shared cache.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        // All employees are loaded, inactive ones included, because they may still carry debt or
        // payouts; filtering happens when the rows are built.
        var employees = await db.Employees.AsNoTracking().Include(e => e.Position).ToListAsync();
        SalaryCalendar calendar = await _periods.CalendarAsync();
        WorkingHours hours = await _workingHours.GetAsync();
        PayTermsHistory terms = await PayTermsHistory.LoadAsync(db);
        // The cache carries the calendar, service hours and terms history and fills up with month
        // data, so the LinesAsync and SegmentsAsync calls below load each settlement month at most
        // once.
        var cache = new Cache(calendar, hours, terms);

        DateTime today = _clock.Now.Date;
        // Accrual stops at today, so days after today earn nothing yet when the range ends in the
        // future.
        DateTime end = to < today ? to : today;
        // Debt is cumulative, so history is counted from the first day of the settlement month
        // that holds the earliest payment, closed order, cash operation or cash shift.
        DateTime start = await StartAsync(db, cache.Calendar);
        // Lines shown for the period start no earlier than the history start and end at end; when
        // from is after today, to < from inside LinesAsync and the result is empty.
        Dictionary<int, List<SalaryLineView>> own = await LinesAsync(db, cache, employees, from > start ? from : start, end);
        var accrued = new Dictionary<int, long>();
        // The history before the period runs to the day before from, capped at today. For example,
        // from on the 10th and today the 5th give before on the 5th, while own stays empty.
        DateTime before = from.AddDays(-1) < today ? from.AddDays(-1) : today;
        if (start <= before)
        {
            // Accruals before the period count only toward the opening balance and are not shown
            // as lines.
            foreach (var (id, lines) in await LinesAsync(db, cache, employees, start, before))
            {
                accrued[id] = lines.Sum(l => l.Amount);
            }
        }
        // Period accruals are added on top of history, so accrued covers everything from start
        // through end.
        foreach (var (id, lines) in own)
        {
            accrued[id] = accrued.GetValueOrDefault(id) + lines.Sum(l => l.Amount);
        }

        // Payouts dated before from form the paid side of the opening balance. Payouts in [from,
        // to+1) are shown as paid in the period, so a payout at any time on the last day still
        // counts.
        Dictionary<int, long> closing = await PaidAsync(db, DateTime.MinValue, from);
        Dictionary<int, long> paid = await PaidAsync(db, from, to.AddDays(1));

        var rows = new List<SalaryRow>();
        foreach (Employee employee in employees)
        {
            List<SalaryLineView> lines = own.GetValueOrDefault(employee.Id) ?? [];
            long paidInPeriod = paid.GetValueOrDefault(employee.Id);
            // Debt at the end is everything accrued through end minus every payout through the end
            // of to. For example, 50 000 accrued, 20 000 paid earlier and 10 000 paid in the
            // period leave 20 000.
            long debt = accrued.GetValueOrDefault(employee.Id) - closing.GetValueOrDefault(employee.Id) - paidInPeriod;
            // Inactive employees and employees without a position get a row only when they have
            // lines, a payout in the period or a nonzero debt.
            if (!employee.IsActive || employee.PositionId is null)
            {
                if (lines.Count == 0 && paidInPeriod == 0 && debt == 0)
                {
                    continue;
                }
            }

            // Terms are taken as of the last counted day, or as of from when nothing in the period
            // has been counted yet.
            rows.Add(new SalaryRow(
                employee,
                cache.Terms.On(employee, end < from ? from : end),
                lines,
                paidInPeriod,
                debt));
        }

        // Revenue and parts income totals cover the whole from..to range and count only orders
        // whose closing date falls in each segment's span. The last counted day is reported as the
        // day before from when nothing has been counted.
        List<SalaryService.Segment> segments = await SegmentsAsync(db, cache, from, to);
        return new SalaryPeriodView(
            from,
            to,
            end < from ? from.AddDays(-1) : end,
            segments.Sum(m => m.Data.Orders.Where(o => m.Covers(o.ClosedAt)).Sum(o => o.WorksRevenue)),
            segments.Sum(m => m.Data.Orders.Where(o => m.Covers(o.ClosedAt)).Sum(o => o.PartsIncome)),
            [.. StaffOrder.ByPosition(rows, r => r.Employee)]);
    }

    /// <summary>Долг сотрудника с учётом всей истории на сегодня.</summary>
    public async Task<long> DebtAsync(int employeeId)
    {
        // Debt is read from a one-day period for today, so it includes all history plus today's
        // accruals and payouts.
        DateTime day = _clock.Now.Date;
        SalaryPeriodView period = await PeriodAsync(day, day);
        // An employee without a row, such as an inactive one with nothing owed, yields 0.
        return period.Rows.FirstOrDefault(r => r.Employee.Id == employeeId)?.DebtAtEnd ?? 0;
    }

    /// <summary>
    /// Both final payouts and advances count as money paid to the employee.
    /// </summary>
    private static readonly CashOperationKind[] PayoutKinds = [CashOperationKind.SalaryPayout, CashOperationKind.SalaryAdvance];

    /// <summary>Выплаты сотрудникам из кассы за период.</summary>
    public async Task<List<CashOperation>> PayoutsAsync(DateTime from, DateTime to)
    {
        // Unlike PaidAsync, this list does not filter out canceled operations; the date range is
        // half-open, [from, to).
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        return await db.CashOperations
            .Include(o => o.Employee).ThenInclude(e => e!.Position)
            .Where(o => PayoutKinds.Contains(o.Kind) && o.EmployeeId != null && o.Date >= from && o.Date < to)
            .OrderBy(o => o.Date)
            .ToListAsync();
    }

    /// <summary>Первый день истории расчётов.</summary>
    private async Task<DateTime> StartAsync(AppDbContext db, SalaryCalendar calendar)
    {
        // Any of the sources can be empty, so only minimums that exist are collected; with no data
        // at all, the current moment decides the month.
        var firsts = new List<DateTime>();
        DateTime? payment = await db.Payments.Select(p => (DateTime?)p.Date).MinAsync();
        if (payment is not null)
        {
            firsts.Add(payment.Value);
        }
        DateTime? order = await db.WorkOrders.Where(o => o.Status == WorkOrderStatus.Closed).Select(o => o.ClosedAt).MinAsync();
        if (order is not null)
        {
            firsts.Add(order.Value);
        }
        DateTime? operation = await db.CashOperations.Select(o => (DateTime?)o.Date).MinAsync();
        if (operation is not null)
        {
            firsts.Add(operation.Value);
        }
        DateTime? shift = await db.CashShifts.Select(s => (DateTime?)s.OpenedAt).MinAsync();
        if (shift is not null)
        {
            firsts.Add(shift.Value);
        }
        // Snapping to the month's first day keeps segments aligned with whole settlement months.
        return calendar.MonthOf(firsts.Count == 0 ? _clock.Now : firsts.Min()).FirstDay;
    }

    /// <summary>Отрезки периода по расчётным месяцам с данными этих месяцев.</summary>
    private static async Task<List<Segment>> SegmentsAsync(AppDbContext db, Cache cache, DateTime from, DateTime to)
    {
        var segments = new List<Segment>();
        // Split yields each settlement month the range touches, together with the part of the
        // range inside that month.
        foreach ((SalaryCalendar.Month month, DateTime spanFrom, DateTime spanTo) in cache.Calendar.Split(from, to))
        {
            // Months are keyed by their bounds, so later calls in the same calculation reuse the
            // loaded data instead of querying again.
            if (!cache.Months.TryGetValue((month.From, month.To), out MonthData? data))
            {
                // The upper bound passed is the day after the month's last day, because the loader
                // compares timestamps against an exclusive bound.
                cache.Months[(month.From, month.To)] = data = await LoadMonthAsync(db, month.From, month.To.AddDays(1));
            }
            segments.Add(new Segment(data, month, spanFrom, spanTo));
        }
        return segments;
    }

    /// <summary>
    /// Loads one settlement month [month, to) as untracked snapshots and reshapes it into the
    /// private records, so the pay logic never touches entities again.
    /// </summary>
    private static async Task<MonthData> LoadMonthAsync(AppDbContext db, DateTime month, DateTime to)
    {
        // Split queries avoid one wide join across works, executors and parts; only closed orders
        // count, selected by closing time.
        List<WorkOrder> orders = await db.WorkOrders.AsNoTracking().AsSplitQuery()
            .Include(o => o.Works)
            .ThenInclude(w => w.Executors)
            .ThenInclude(e => e.PaySetBy)
            .Include(o => o.Parts)
            .Where(o => o.Status == WorkOrderStatus.Closed && o.ClosedAt >= month && o.ClosedAt < to)
            .ToListAsync();

        List<WorkShift> shifts = await db.WorkShifts.AsNoTracking()
            .Where(s => s.Date >= month && s.Date < to)
            .ToListAsync();

        // Only shortages resolved as charged to an employee become deductions, dated by the
        // resolution time.
        List<CashDifferenceReview> deductions = await db.CashDifferenceReviews.AsNoTracking()
            .Include(r => r.CashOperation)
            .Include(r => r.ResolvedBy)
            .Where(r => r.Resolution == DifferenceResolution.Charged && r.ChargedEmployeeId != null && r.ResolvedAt >= month && r.ResolvedAt < to)
            .ToListAsync();

        // Orders are sorted by closing time then id, and works by sort order then id, so lines
        // come out in a stable order. WorksRevenue sums the work sums, and PartsIncome sums sale
        // minus cost per part, taking a missing price or cost as zero.
        return new MonthData(
            [.. orders.OrderBy(o => o.ClosedAt).ThenBy(o => o.Id).Select(o => new OrderData(
                o.Id,
                o.ClosedAt!.Value,
                [.. o.Works.OrderBy(w => w.SortOrder).ThenBy(w => w.Id).Select(w => new WorkLine(
                    w.Name,
                    Qty.Sum(w.Quantity, w.Price),
                    HoursOf(w),
                    [.. w.Executors.Select(e => (e.EmployeeId, e.SharePercent, e.HasSpecialPay
                        ? new Special(e.PayPercent, e.PayAmount, e.PayReason, e.PaySetBy?.FullName)
                        : null))]))],
                o.Works.Sum(w => Qty.Sum(w.Quantity, w.Price)),
                o.Parts.Sum(p => Qty.Sum(p.Quantity, p.Price ?? 0) - (p.Cost ?? 0)))).ToList()],
            shifts.GroupBy(s => s.EmployeeId).ToDictionary(g => g.Key, g => g.Select(s => s.Date.Date).ToHashSet()),
            [.. deductions.Select(r => new Deduction(
                r.ChargedEmployeeId!.Value,
                r.ResolvedAt.Date,
                r.ChargedAmount,
                $"Недостача в кассе при пересменке {r.CashOperation?.Date:dd.MM HH:mm}"
                    + (r.Comment is null ? "" : " — " + r.Comment)
                    + $". Решение: {r.ResolvedBy?.FullName}, {r.ResolvedAt:dd.MM HH:mm}"))]);
    }

    /// <summary>Начисления по сотрудникам за период с разбором по строкам.</summary>
    private static async Task<Dictionary<int, List<SalaryLineView>>> LinesAsync(AppDbContext db, Cache cache, List<Employee> employees, DateTime from, DateTime to)
    {
        // Returns entries only for employees with at least one line; a reversed range gives an
        // empty dictionary.
        var result = new Dictionary<int, List<SalaryLineView>>();
        if (to < from)
        {
            return result;
        }
        // Segments share the cache, so a month already loaded in this calculation is not queried
        // again.
        List<SalaryService.Segment> segments = await SegmentsAsync(db, cache, from, to);

        foreach (Segment segment in segments)
        {
            foreach (Employee employee in employees)
            {
                var lines = new List<SalaryLineView>();
                DateTime chipFrom = segment.From;
                // The boundaries are the terms change dates inside the segment plus a sentinel on
                // the day after its end. Each piece runs from the previous boundary to the day
                // before the next one, so segment 01..31 with a change on the 15th gives pieces
                // 01..14 and 15..31.
                foreach (DateTime boundary in cache.Terms.ChangesWithin(employee.Id, segment.From, segment.To).Append(segment.To.AddDays(1)))
                {
                    // Each piece is priced with the terms in force on its first day.
                    lines.AddRange(Lines(employee, cache.Terms.On(employee, (segment with { From = chipFrom, To = boundary.AddDays(-1) }).From), segment with { From = chipFrom, To = boundary.AddDays(-1) }, cache.Hours));
                    chipFrom = boundary;
                }
                // Employees with nothing in this segment get no entry for it.
                if (lines.Count == 0)
                {
                    continue;
                }
                if (!result.TryGetValue(employee.Id, out List<SalaryLineView>? list))
                {
                    result[employee.Id] = list = [];
                }
                list.AddRange(lines);
            }
        }
        return result;
    }

    /// <summary>Процент от суммы с округлением до копейки (половина — от нуля).</summary>
    private static long Pct(long amount, decimal percent) => (long)Math.Round(amount * percent / 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Норма-часы строки услуги: норма из справочника на количество.
    /// Без нормы часы не считаются.
    /// </summary>
    private static long HoursOf(WorkOrderWork work) => work.NormHours is { } norm
        ? (long)Math.Round(norm * (decimal)work.Quantity / 1000, MidpointRounding.AwayFromZero)
        : 0;

    /// <summary>
    /// Multiplies hours by the rate, divides by 1000 and rounds half away from zero. For example, 2
    /// 500 and a rate of 40 000 give 100 000.
    /// </summary>
    private static long HoursPay(long hours, long rate) => (long)Math.Round(hours * (decimal)rate / 1000, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Narrows a segment to the days between hire date and last day, and returns null when they do
    /// not overlap, for example when the hire comes after the segment ends.
    /// </summary>
    private static Segment? Working(Employee employee, Segment segment)
    {
        DateTime from = employee.HiredOn?.Date is { } hired && hired > segment.From ? hired : segment.From;
        DateTime to = employee.LastDay?.Date is { } last && last < segment.To ? last : segment.To;
        return from <= to ? segment with { From = from, To = to } : null;
    }

    /// <summary>Строки начислений сотрудника на отрезке при одних условиях оплаты.</summary>
    private static List<SalaryLineView> Lines(Employee employee, SalaryTerms terms, Segment segment, WorkingHours serviceHours)
    {
        int employeeId = employee.Id;
        MonthData data = segment.Data;
        var lines = new List<SalaryLineView>();
        // Schemes other than the three below produce no scheme lines, but special pay and
        // deductions after the switch still apply.
        switch (terms.Scheme)
        {
            case PayScheme.PercentOfWorks:
            {
                // A missing percent counts as zero, so the line shows its base but accrues
                // nothing.
                decimal percent = terms.WorkPercent ?? 0;
                foreach (OrderData order in data.Orders.Where(o => segment.Covers(o.ClosedAt)))
                {
                    // Collects the employee's share of every work in the order where they are an
                    // executor.
                    List<(WorkLine Work, decimal Share)> mine = [.. order.Works.SelectMany(w => w.Executors
                        .Where(e => e.EmployeeId == employeeId)
                        .Select(e => (w, e.SharePercent)))];
                    if (mine.Count == 0)
                    {
                        continue;
                    }
                    // The base is the employee's share of each work sum, rounded per work with
                    // Pct, half away from zero. A work of 12 345 at a 50 % share gives 6 173,
                    // since 6 172.5 rounds away from zero.
                    long sum = mine.Sum(m => Pct(m.Work.Sum, m.Share));
                    string text = $"Наряд № {order.Id} от {order.ClosedAt:dd.MM}: "
                        + string.Join(", ", mine.Select(m => m.Share == 100 ? m.Work.Name : $"{m.Work.Name} ({m.Share:0.##} %)"));
                    // The percent is applied once to the summed base, so 10 % of 6 173 gives 617.
                    lines.Add(new SalaryLineView(SalaryLineKind.Works, sum, percent, Pct(sum, percent), text, order.Id, order.ClosedAt.Date, null));
                    // Special-pay lines add only the difference over this usual percent, and only
                    // for works where the employee has special pay.
                    lines.AddRange(SpecialLines(employeeId, order, Usual.ByPercent(percent)));
                }
                // The shift minimum is checked only on employment days, and only after the order
                // and special lines are in the list, because it tops up what they earned.
                if (Working(employee, segment) is { } working)
                {
                    AddShiftMinimum(lines, employeeId, terms, working);
                }
                break;
            }
            case PayScheme.PerHour:
            {
                // Hourly pay uses the employee's share of each work's norm hours rather than the
                // work sum.
                long rate = terms.HourPay ?? 0;
                foreach (OrderData order in data.Orders.Where(o => segment.Covers(o.ClosedAt)))
                {
                    List<(WorkLine Work, decimal Share, long Hours)> mine = [.. order.Works.SelectMany(w => w.Executors
                        .Where(e => e.EmployeeId == employeeId)
                        .Select(e => (w, e.SharePercent, ShareOf(w.Hours, e.SharePercent))))];
                    if (mine.Count == 0)
                    {
                        continue;
                    }
                    // Hours are summed after rounding each work's share, and pay is computed once
                    // on the total with HoursPay.
                    long hours = mine.Sum(m => m.Hours);
                    string text = $"Наряд № {order.Id} от {order.ClosedAt:dd.MM}: "
                        + string.Join(", ", mine.Select(m => m.Work.Name + " " + NormHours.Format(m.Hours) + " ч" + (m.Share == 100 ? "" : $" ({m.Share:0.##} %)")))
                        + " — " + NormHours.Format(hours) + " ч × " + Money.FormatRub(rate);
                    // Hourly lines have a base of 0 and a null percent; the hours go in the last
                    // argument.
                    lines.Add(new SalaryLineView(SalaryLineKind.Works, 0, null, HoursPay(hours, rate), text, order.Id, order.ClosedAt.Date, hours));
                    lines.AddRange(SpecialLines(employeeId, order, Usual.ByHour(rate)));
                }
                if (Working(employee, segment) is { } working)
                {
                    AddShiftMinimum(lines, employeeId, terms, working);
                }
                break;
            }
            case PayScheme.MasterSalary:
            {
                // The salary scheme accrues nothing outside the segment's employment days.
                Segment? at = Working(employee, segment);
                if (at is null)
                {
                    break;
                }
                SalaryCalendar.Month month = at.Month;
                // AddSalary prices the piece according to the accrual method in the terms.
                AddSalary(lines, employeeId, terms, at, serviceHours);

                if (terms.RevenuePercent is { } revenuePercent && revenuePercent > 0)
                {
                    // Revenue is counted from the month's first day up to the given day, whatever
                    // day the piece starts, so the plan is compared with the month-to-date total.
                    long RevenueTo(DateTime day) => data.Orders
                        .Where(o => o.ClosedAt.Date >= month.FirstDay && o.ClosedAt.Date <= day)
                        .Sum(o => o.WorksRevenue);

                    long revenue = RevenueTo(at.To);
                    // carried marks a piece that starts after the month's first day, where part of
                    // the bonus belongs to earlier pieces.
                    bool carried = at.From > month.FirstDay;
                    if (terms.RevenuePlan is { } plan)
                    {
                        // Bonus is the percent of month-to-date revenue above the plan, and never
                        // negative.
                        long Bonus(DateTime day) => Pct(Math.Max(0L, RevenueTo(day) - plan), revenuePercent);

                        long over = Math.Max(0L, revenue - plan);
                        string text = $"Выручка по работам с {month.FirstDay:dd.MM} по {at.To:dd.MM}: {Money.FormatRub(revenue)}, план месяца {Money.FormatRub(plan)}"
                            + (over > 0 ? " — сверх плана " + Money.FormatRub(over) : " — план ещё не превышен")
                            + (carried ? $" (нарастающим итогом, без уже начисленного до {at.From:dd.MM})" : "");
                        // The piece earns the bonus at its end minus the bonus already reached on
                        // the day before it starts, so the pieces of one month add up to the
                        // full-month bonus. With a plan of 100 000, 5 %, and revenue of 120 000 by
                        // the 14th and 200 000 by the 31st, the piece 15..31 gets 5 000 − 1 000 =
                        // 4 000.
                        lines.Add(new SalaryLineView(SalaryLineKind.RevenueBonus, over, revenuePercent, Bonus(at.To) - Bonus(at.From.AddDays(-1)), text, null, null, null));
                    }
                    else
                    {
                        // Without a plan, the bonus line still appears with zero accrual so the
                        // missing plan is visible.
                        lines.Add(new SalaryLineView(SalaryLineKind.RevenueBonus, 0, revenuePercent, 0,
                            "Выручка по работам " + Money.FormatRub(revenue) + "; план не задан в должности — процент не начислен", null, null, null));
                    }
                }

                // Parts income counts only orders closed within the piece; a negative total is
                // treated as zero for both the base and the bonus.
                if (terms.PartsIncomePercent is { } partsPercent && partsPercent > 0)
                {
                    long income = data.Orders.Where(o => at.Covers(o.ClosedAt)).Sum(o => o.PartsIncome);
                    lines.Add(new SalaryLineView(SalaryLineKind.PartsBonus, Math.Max(0L, income), partsPercent, Pct(Math.Max(0L, income), partsPercent),
                        "Доход с запчастей (продажа − закупка) по сервису " + Money.FormatRub(income), null, null, null));
                }
                break;
            }
        }

        // Other schemes have no usual per-work pay, so the usual amount is zero and each special
        // line carries the full special pay.
        if (terms.Scheme is not (PayScheme.PercentOfWorks or PayScheme.PerHour))
        {
            foreach (OrderData order in data.Orders.Where(o => segment.Covers(o.ClosedAt)))
            {
                lines.AddRange(SpecialLines(employeeId, order, Usual.ByPercent(0)));
            }
        }

        // Charged shortages resolved within the piece become negative lines, reducing the total by
        // the charged amount.
        foreach (Deduction deduction in data.Deductions.Where(d => d.EmployeeId == employeeId && segment.Covers(d.Day)))
        {
            lines.Add(new SalaryLineView(SalaryLineKind.ShortageDeduction, deduction.Amount, null, -deduction.Amount, deduction.Text, null, deduction.Day, null));
        }
        return lines;
    }

    /// <summary>Оклад или оплата смен на отрезке по способу начисления из условий оплаты.</summary>
    private static void AddSalary(List<SalaryLineView> lines, int employeeId, SalaryTerms terms, Segment segment, WorkingHours serviceHours)
    {
        // Pro-rata share rounded with Math.Round's default to-even mode, unlike Pct.
        long Share(long salary, int part, int whole) => (long)Math.Round((decimal)salary * part / whole);

        SalaryCalendar.Month month = segment.Month;
        // Label for the piece, either a single date or a from–to range.
        string span = segment.From == segment.To ? $"{segment.From:dd.MM}" : $"{segment.From:dd.MM}–{segment.To:dd.MM}";

        switch (terms.Accrual)
        {
            case SalaryAccrual.PerShift:
            {
                if (terms.ShiftPay is { } shift && shift > 0)
                {
                    // Multiplies the per-shift rate by the shift days in the piece; with no
                    // shifts, the line accrues 0.
                    int days = segment.Shifts(employeeId, segment.From, segment.To);
                    lines.Add(new SalaryLineView(SalaryLineKind.Salary, shift, null, shift * days,
                        $"Смены {span} по графику: {days} × {Money.FormatRub(shift)}", null, null, null));
                }
                break;
            }
            case SalaryAccrual.ByShifts:
            {
                // The monthly salary is spread over the month's working days from service hours,
                // in proportion to shifts worked.
                if (terms.MonthlySalary is { } salary && salary > 0)
                {
                    int days = 0;
                    for (DateTime day = month.From; day <= month.To; day = day.AddDays(1))
                    {
                        if (serviceHours.For(day).IsWorking)
                        {
                            days++;
                        }
                    }
                    // A month with no working days in the schedule uses all its calendar days as
                    // the divisor, which also keeps Share from dividing by zero.
                    if (days == 0)
                    {
                        days = month.Days;
                    }
                    // Counts shifts before the piece and through its end. The accrual is Share of
                    // the total minus Share of the earlier part, so rounding does not drift across
                    // pieces. A salary of 3 000 000 with 20 working days, 5 shifts before and 3 in
                    // the piece gives 1 200 000 − 750 000 = 450 000.
                    int before = segment.Shifts(employeeId, month.FirstDay, segment.From.AddDays(-1));
                    int count = before + segment.Shifts(employeeId, segment.From, segment.To);
                    lines.Add(new SalaryLineView(SalaryLineKind.Salary, salary, null, Share(salary, count, days) - Share(salary, before, days),
                        $"Оклад за {span}: смен по графику {count - before} из {days} рабочих дней месяца", null, null, null));
                }
                break;
            }
            case SalaryAccrual.Fixed:
            {
                if (terms.MonthlySalary is { } fixedSalary && fixedSalary > 0)
                {
                    int daysInMonth = month.Days;
                    // Fixed salary is prorated by calendar days: before counts days from the month
                    // start to the piece start, and count runs through the piece end inclusive. A
                    // 30-day month and piece 11..20 give before = 10 and count = 20, so the piece
                    // gets two thirds minus one third of the salary.
                    int before = (segment.From - month.From).Days;
                    int count = (segment.To - month.From).Days + 1;
                    // A piece covering the whole month gets a plain label, with dates added only
                    // when the settlement month does not start on the 1st.
                    string basis = count - before == daysInMonth
                        ? "Оклад за месяц" + (month.From.Day == 1 ? "" : $" {month.From:dd.MM}–{month.To:dd.MM}")
                        : $"Оклад за {span}: {count - before} из {daysInMonth} дн.";
                    lines.Add(new SalaryLineView(SalaryLineKind.Salary, fixedSalary, null, Share(fixedSalary, count, daysInMonth) - Share(fixedSalary, before, daysInMonth), basis, null, null, null));
                }
                break;
            }
        }
    }

    /// <summary>Добавляет до дневного минимума в каждой смене, где начислено меньше.</summary>
    private static void AddShiftMinimum(List<SalaryLineView> lines, int employeeId, SalaryTerms terms, Segment segment)
    {
        // A missing or non-positive minimum adds nothing.
        if (terms.MinDailyPay is not { } minimum || minimum <= 0)
        {
            return;
        }
        // Only the employee's recorded shift days inside the piece are checked, in date order.
        List<DateTime> days = (segment.Data.Shifts.GetValueOrDefault(employeeId) ?? [])
            .Where(d => d >= segment.From && d <= segment.To)
            .Order()
            .ToList();
        foreach (DateTime day in days)
        {
            // Earnings for the day count only order and special-pay lines dated that day; salary,
            // bonuses and deductions do not count toward the minimum.
            long earned = lines
                .Where(l => l.Kind is SalaryLineKind.Works or SalaryLineKind.SpecialPay && l.Day == day)
                .Sum(l => l.Amount);
            if (earned >= minimum)
            {
                continue;
            }
            // The top-up is the gap, so earning 1 500 against a 2 000 minimum adds 500.
            lines.Add(new SalaryLineView(SalaryLineKind.ShiftMinimum, earned, null, minimum - earned,
                $"Смена {day:dd.MM}: начислено {Money.FormatRub(earned)}, минимум {Money.FormatRub(minimum)}", null, day, null));
        }
    }

    /// <summary>Доля норма-часов услуги по проценту участия исполнителя.</summary>
    private static long ShareOf(long hours, decimal share) => (long)Math.Round(hours * share / 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Строки по услугам, <b>в которых сотруднику назначена особая оплата</b>:
    /// свой процент или своя сумма вместо обычного начисления по схеме.
    /// <para>
    /// Обычное начисление уже посчитано в строке наряда, поэтому строка несёт только разницу
    /// между особой и обычной оплатой.
    /// </para>
    /// </summary>
    private static IEnumerable<SalaryLineView> SpecialLines(int employeeId, OrderData order, Usual usual)
    {
        foreach (WorkLine work in order.Works)
        {
            foreach ((int who, decimal share, Special? special) in work.Executors)
            {
                if (who != employeeId || special is null)
                {
                    continue;
                }
                // amount is the executor's share of the work sum, which is the base for a custom
                // percent.
                long amount = Pct(work.Sum, share);
                // normal recomputes, for this one work, what the scheme already paid through the
                // order line.
                long normal = usual.Of(work, share);
                // A custom percent applies to the share; otherwise the fixed amount is used, or 0
                // when none is set.
                long paid = special.Percent is { } custom ? Pct(amount, custom) : special.Amount ?? 0;
                string normalText = usual.Describe(work, share);
                string text = $"Наряд № {order.Id} от {order.ClosedAt:dd.MM}: {work.Name}"
                    + (share == 100 ? "" : $" ({share:0.##} %)")
                    + " — "
                    + (special.Percent is { } percent
                        ? $"{percent:0.##} % вместо {normalText} ({Money.FormatRub(paid)} вместо {Money.FormatRub(normal)})"
                        : $"своя сумма {Money.FormatRub(paid)} вместо {normalText} ({Money.FormatRub(normal)})")
                    + ". Причина: " + special.Reason
                    + (special.SetBy is null ? "" : ". Поставил(а): " + special.SetBy);
                // The line carries paid minus normal, which is negative when special pay is below
                // usual. A share of 5 000 with a usual 40 % (2 000) and a special 60 % (3 000)
                // gives +1 000.
                yield return new SalaryLineView(SalaryLineKind.SpecialPay, amount, special.Percent, paid - normal, text, order.Id, order.ClosedAt.Date, null);
            }
        }
    }

    /// <summary>Выплаты из кассы по сотрудникам с <paramref name="from"/> до <paramref name="to"/>.</summary>
    private static async Task<Dictionary<int, long>> PaidAsync(AppDbContext db, DateTime from, DateTime to)
    {
        // Canceled operations are excluded, and the range is half-open, [from, to).
        var rows = await db.CashOperations
            .Where(o => PayoutKinds.Contains(o.Kind) && !o.IsCanceled && o.EmployeeId != null && o.Date >= from && o.Date < to)
            .Select(o => new { Id = o.EmployeeId!.Value, o.Amount })
            .ToListAsync();
        // Amounts are summed per employee and the sign of the total is flipped.
        return rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => -g.Sum(r => r.Amount));
    }

    /// <summary>Закрытый наряд для расчёта: услуги, выручка по работам и доход с запчастей.</summary>
    private sealed record OrderData(int Id, DateTime ClosedAt, List<WorkLine> Works, long WorksRevenue, long PartsIncome);

    /// <summary>Услуга закрытого наряда для расчёта: сумма, норма-часы и исполнители с долями.</summary>
    private sealed record WorkLine(string Name, long Sum, long Hours, List<(int EmployeeId, decimal SharePercent, Special? Special)> Executors);

    /// <summary>Обычное начисление по схеме сотрудника — для сравнения с особой оплатой.</summary>
    private sealed record Usual(decimal? Percent, long? HourRate)
    {
        /// <summary>По проценту от суммы работ.</summary>
        public static Usual ByPercent(decimal percent) => new(percent, null);

        /// <summary>По ставке за норма-час.</summary>
        public static Usual ByHour(long rate) => new(null, rate);

        /// <summary>
        /// Usual pay for a single work: hourly when a rate is set, otherwise the percent applied to
        /// the share, with a missing percent taken as zero.
        /// </summary>
        public long Of(WorkLine work, decimal share) => HourRate is { } rate
            ? HoursPay(ShareOf(work.Hours, share), rate)
            : Pct(Pct(work.Sum, share), Percent ?? 0);

        /// <summary>
        /// Text for the usual pay, built from the same hours share or percent that Of uses.
        /// </summary>
        public string Describe(WorkLine work, decimal share) => HourRate is { } rate
            ? NormHours.Format(ShareOf(work.Hours, share)) + " ч × " + Money.FormatRub(rate)
            : $"{Percent ?? 0:0.##} %";
    }
    /// <summary>Особая оплата исполнителя: свой процент или своя сумма.</summary>
    private sealed record Special(decimal? Percent, long? Amount, string Reason, string? SetBy);

    /// <summary>Недостача из пересменки, удержанная с сотрудника.</summary>
    private sealed record Deduction(int EmployeeId, DateTime Day, long Amount, string Text);

    /// <summary>Данные расчётного месяца: закрытые наряды, смены сотрудников и удержания.</summary>
    private sealed record MonthData(
        List<OrderData> Orders,
        Dictionary<int, HashSet<DateTime>> Shifts,
        List<Deduction> Deductions);

    /// <summary>Отрезок периода внутри расчётного месяца и данные этого месяца.</summary>
    private sealed record Segment(MonthData Data, SalaryCalendar.Month Month, DateTime From, DateTime To)
    {
        /// <summary>Попадает ли момент в отрезок (по дате).</summary>
        public bool Covers(DateTime moment) => moment.Date >= From && moment.Date <= To;

        /// <summary>
        /// Counts shift days in [from, to] that the settlement month also covers; an employee with
        /// no shifts gives 0.
        /// </summary>
        public int Shifts(int employeeId, DateTime from, DateTime to) =>
            Data.Shifts.GetValueOrDefault(employeeId)?.Count(d => (d >= from && d <= to && Month.Covers(d))) ?? 0;
    }

    /// <summary>Данные месяцев за один расчёт, чтобы не грузить один месяц на каждую границу положения.</summary>
    private sealed class Cache(SalaryCalendar calendar, WorkingHours hours, PayTermsHistory terms)
    {
        /// <summary>
        /// Created inside PeriodAsync, so its contents last for one calculation.
        /// </summary>
        public SalaryCalendar Calendar { get; } = calendar;

        public WorkingHours Hours { get; } = hours;

        public PayTermsHistory Terms { get; } = terms;

        /// <summary>
        /// Month data keyed by the month's From and To bounds, filled by SegmentsAsync.
        /// </summary>
        public Dictionary<(DateTime from, DateTime to), MonthData> Months { get; } = [];
    }
}
