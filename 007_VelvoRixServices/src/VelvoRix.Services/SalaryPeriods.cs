using System.Globalization;

namespace VelvoRix.Services;

/// <summary>
/// How the driver's salary months are split into pay parts: one part a month ("Раз в месяц")
/// starting at <c>Start</c>, or two parts starting at <c>Start</c> and <c>SecondStart</c>.
/// </summary>
public sealed record SalaryPeriods(bool Monthly, int Start, int SecondStart, bool ByServiceMonth = true)
{
    /// <summary>
    /// Two parts a month: the 1st–15th and the 16th to the month's last day.
    /// </summary>
    public static SalaryPeriods Default { get; } = new(Monthly: false, Start: 1, SecondStart: 16);

    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    // February has no 29th in most years, so no part may start later than the 28th.
    public const int LastStart = 28;

    public void Validate()
    {
        // Both starts are capped at LastStart, which makes every start a valid date in any month.
        if (Start is < 1 or > LastStart)
        {
            throw new ServiceException($"Начало месяца для зарплаты — число с 1 по {LastStart}: в феврале нет 29-го.");
        }

        // SecondStart is not checked when pay is monthly, because only Start is used then.
        if (Monthly)
        {
            return;
        }

        if (SecondStart is < 1 or > LastStart)
        {
            throw new ServiceException("Первая часть месяца заканчивается 27-го числа или в последний день месяца.");
        }

        // Equal starts would collapse the two parts into one.
        if (SecondStart == Start)
        {
            throw new ServiceException("Первая часть занимает весь месяц — выберите «Раз в месяц» или другой конец первой части.");
        }
    }

    /// <summary>
    /// Whether salary months are calendar months: always when the month starts on the 1st,
    /// otherwise only when months are not counted from <c>Start</c>.
    /// </summary>
    public bool CalendarMonths => Start == 1 || !ByServiceMonth;

    // The last day of the first part, when the second part does not start on the 1st.
    public int? FirstEnd => Monthly || SecondStart == 1 ? null : SecondStart - 1;

    /// <summary>
    /// A part ends the day before the next start. With starts on the 1st and 16th, 20 March gives
    /// 16–31 March.
    /// </summary>
    public (DateTime Start, DateTime End) PartOf(DateTime day)
    {
        day = day.Date;
        var start = StartOf(day);
        return (start, NextStart(start).AddDays(-1));
    }

    /// <summary>
    /// Moves by one whole part, through the day just before or just after the given part.
    /// </summary>
    public (DateTime Start, DateTime End) Step((DateTime Start, DateTime End) part, int direction)
        => direction < 0 ? PartOf(part.Start.AddDays(-1)) : PartOf(part.End.AddDays(1));

    // Equality, not containment: the range must be exactly one pay part.
    public bool IsPart(DateTime from, DateTime to) => PartOf(from) == (from.Date, to.Date);

    /// <summary>The salary month holding a given day.</summary>
    public (DateTime Start, DateTime End) MonthOf(DateTime day)
    {
        day = day.Date;
        if (CalendarMonths)
        {
            var first = RuDates.MonthStart(day);
            return (first, first.AddMonths(1).AddDays(-1));
        }

        // When months run from Start, a day before Start belongs to the month that began in the
        // previous calendar month. With Start 10, 5 May gives 10 April – 9 May.
        var firstOfMonth = day.Day < Start
            ? new DateTime(day.Year, day.Month, Start).AddMonths(-1)
            : new DateTime(day.Year, day.Month, Start);
        return (firstOfMonth, firstOfMonth.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// With calendar months, Start does not matter, so only the non-calendar case compares it.
    /// </summary>
    public bool SameMonths(SalaryPeriods other) => CalendarMonths == other.CalendarMonths && (CalendarMonths || other.Start == Start);

    /// <summary>
    /// The start of the pay part containing a given day: the latest part start in this calendar
    /// month or the previous one that is not after the day.
    /// </summary>
    private DateTime StartOf(DateTime day)
    {
        var first = RuDates.MonthStart(day);
        // Starts are tried latest first, in this calendar month and then the previous one. A day
        // before the earliest start therefore falls in the previous month's last part.
        foreach (var start in new[] { first, first.AddMonths(-1) })
        {
            foreach (var part in Starts.Reverse())
            {
                if (start.AddDays(part - 1) <= day)
                {
                    return start.AddDays(part - 1);
                }
            }
        }

        throw new InvalidOperationException("A part of the month always starts in this month or the one before.");
    }

    private DateTime NextStart(DateTime start)
    {
        var first = RuDates.MonthStart(start);
        foreach (var month in new[] { first, first.AddMonths(1) })
        {
            foreach (var part in Starts)
            {
                if (month.AddDays(part - 1) > start)
                {
                    return month.AddDays(part - 1);
                }
            }
        }

        throw new InvalidOperationException("The next part always starts in this month or the next.");
    }

    /// <summary>
    /// Starts are always ascending. StartOf relies on this to find the latest start, and NextStart
    /// to find the earliest one after.
    /// </summary>
    private IReadOnlyList<int> Starts => Monthly
        ? [Start]
        : SecondStart < Start
            ? [SecondStart, Start]
            : [Start, SecondStart];

    /// <summary>A Russian description of the pay parts, e.g. "с 1 по 15 и с 16 по последнее число".</summary>
    public string Describe()
    {
        // A part ends the day before the other part starts, or on the last day when the other part
        // starts on the 1st. "следующего месяца" is added when that end lies before its own start.
        // With starts 5 and 20 the text reads "с 5 по 19 и с 20 по 4 следующего месяца".
        static string Till(int start) => start == 1 ? "последнее число" : $"{start - 1}";
        static string Next(int start, int from) => start != 1 && start - 1 < from ? " следующего месяца" : "";

        if (Monthly)
        {
            return Start == 1 ? "раз в месяц, с 1-го по последнее число" : $"раз в месяц, с {Start}-го по {Start - 1}-е следующего месяца";
        }

        return $"с {Start} по {Till(SecondStart)}{Next(SecondStart, Start)} и с {SecondStart} по {Till(Start)}{Next(Start, SecondStart)}";
    }

    /// <summary>How a pay part, or a union of them, is shown: by month when it is exactly one.</summary>
    public static string Caption(DateTime from, DateTime to, DateTime today)
    {
        static string Month(DateTime d) => Russian.DateTimeFormat.MonthGenitiveNames[d.Month - 1];
        string Year(DateTime d) => d.Year == today.Year ? "" : $" {d.Year}";

        // A whole calendar month is shown as its capitalised name. The year is added only when it
        // is not the current one.
        if (from.Day == 1 && to == from.AddMonths(1).AddDays(-1))
        {
            return Russian.TextInfo.ToTitleCase(Russian.DateTimeFormat.MonthNames[from.Month - 1]) + Year(from);
        }

        if (from == to)
        {
            return $"{from.Day} {Month(from)}{Year(from)}";
        }

        return from.Year == to.Year && from.Month == to.Month
            ? $"{from.Day}–{to.Day} {Month(to)}{Year(to)}"
            : from.Year == to.Year
                ? $"{from.Day} {Month(from)} – {to.Day} {Month(to)}{Year(to)}"
                : $"{from.Day} {Month(from)} {from.Year} – {to.Day} {Month(to)} {to.Year}";
    }
}

/// <summary>
/// Which driver days make up a salary month, and which month a day belongs to. Pay period
/// settings are a list of rules, each applying from its own date.
/// </summary>
public sealed class SalaryCalendar
{
    public SalaryCalendar(IEnumerable<Rule> rules)
    {
        // Rules are sorted by Since, with a null Since counting as the earliest.
        Rules = rules.OrderBy(r => r.Since ?? DateTime.MinValue).ToList();

        // Without rules the default periods apply throughout.
        if (Rules.Count == 0)
        {
            Rules = [new Rule(null, SalaryPeriods.Default)];
        }
    }

    public IReadOnlyList<Rule> Rules { get; }

    public SalaryPeriods Current => Rules[^1].Periods;

    // Rules are ordered by Since: the last whose Since has come around, else the first.
    private int RuleIndex(DateTime day)
    {
        // The loop stops before index 0, so the first rule also covers every day before the later
        // rules, even a day before its own Since.
        for (var i = Rules.Count - 1; i > 0; i--)
        {
            if (Rules[i].Since is { } since && since <= day)
            {
                return i;
            }
        }

        return 0;
    }

    public SalaryPeriods At(DateTime day) => Rules[RuleIndex(day.Date)].Periods;

    /// <summary>
    /// The salary month a day belongs to, with its days limited to those on which the day's rule
    /// applies.
    /// </summary>
    public Month MonthOf(DateTime day)
    {
        day = day.Date;
        var index = RuleIndex(day);
        var (firstDay, lastDay) = Rules[index].Periods.MonthOf(day);
        // The month's edges come from the rule's periods. Its working days are cut to start no
        // earlier than this rule's Since, and to end no later than the day before the next rule's
        // Since. For example, with a rule from 10 May and calendar months, 15 May gives From 1 May
        // and FirstDay 10 May.
        var firstDayOfMonth = Rules[index].Since is { } since && since > firstDay ? since : firstDay;

        var withNext = index + 1 < Rules.Count ? Rules[index + 1].Since?.AddDays(-1) : null;
        var lastDayOfMonth = withNext is { } last && last < lastDay ? last : lastDay;

        return new Month(firstDay, lastDay, firstDayOfMonth, lastDayOfMonth);
    }

    /// <summary>The days of a period split into salary months — a period can span several of them.</summary>
    public IEnumerable<(Month Month, DateTime Start, DateTime End)> Split(DateTime from, DateTime to)
    {
        DateTime end;
        // Each step jumps past the current month's end, so every yielded span lies inside a single
        // salary month. Nothing is yielded when to is before from.
        for (var day = from.Date; day <= to.Date; day = end.AddDays(1))
        {
            var month = MonthOf(day);
            end = month.LastDay < to.Date ? month.LastDay : to.Date;
            yield return (month, day, end);
        }
    }

    public sealed record Rule(DateTime? Since, SalaryPeriods Periods);

    /// <summary>One salary month. <c>From</c> and <c>To</c> are its edges; <c>FirstDay</c> and <c>LastDay</c> the days its rule applies to, which can start after <c>From</c> and end before <c>To</c>.</summary>
    public sealed record Month(DateTime From, DateTime To, DateTime FirstDay, DateTime LastDay)
    {
        /// <summary>
        /// Counts every day between the edges, not just the days the rule applies to.
        /// </summary>
        public int Days => (To - From).Days + 1;

        public bool Covers(DateTime moment) => moment.Date >= FirstDay && moment.Date <= LastDay;

        /// <summary>How the month is named in reports: «Май» for a calendar month, otherwise its dates.</summary>
        public string Title => SalaryPeriods.Caption(From, To, DateTime.Today);

        /// <summary>The day the month is paid: the one after its last day.</summary>
        public DateTime? PaidOn => To.AddDays(1);
    }
}
