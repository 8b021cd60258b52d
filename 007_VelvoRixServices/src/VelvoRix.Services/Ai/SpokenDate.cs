/*
 * Pulls one date and one time out of a spoken Russian phrase, relative to a given moment. Find
 * normalises the text and lets TakeDay cut the first recognised date phrase out of it. It then
 * hands the shortened text to TakeTime, so a date such as "14.05" is gone before the time patterns
 * look for numbers. Date patterns are tried in a fixed order, and the first that yields a valid
 * calendar date wins. Time is read from half-hour words, then from digits after a preposition,
 * then from number words, and Day adjusts the hour.
 */
using System.Text.RegularExpressions;

namespace VelvoRix.Services.Ai;

/// <summary>Дата и время, произнесённые по-русски.</summary>
/// <remarks>
/// Мастер не диктует «2026-05-14 15:00» — он всегда говорит «на завтра, в три, к Шведову».
/// Разбор — ещё до распознавания имён: из фразы снимается то, что уже понято, и вторая
/// попытка идёт по остатку, без назначенной даты.
/// </remarks>
public static class SpokenDate
{
    /// <summary>
    /// Month entries are prefixes tried in order by MonthOf, so "март" is checked before "ма":
    /// "марта" gives 3, while "мая" fails "март" and gives 5.
    /// </summary>
    private static readonly string[] Months = ["январ", "феврал", "март", "апрел", "ма", "июн", "июл", "август", "сентябр", "октябр", "ноябр", "декабр"];
    /// <summary>
    /// Listed from Sunday, so an index equals the matching DayOfWeek value.
    /// </summary>
    private static readonly string[] Weekdays = ["воскресень", "понедельник", "вторник", "сред", "четверг", "пятниц", "суббот"];

    /// <summary>
    /// Maps hour words, in both case forms, to an hour from 1 to 19; "час" stands for one. The
    /// result still goes through Day.
    /// </summary>
    private static readonly Dictionary<string, int> Hours = new()
    {
        ["час"] = 1, ["одного"] = 1, ["два"] = 2, ["двух"] = 2, ["три"] = 3, ["трех"] = 3,
        ["четыре"] = 4, ["четырех"] = 4, ["пять"] = 5, ["пяти"] = 5, ["шесть"] = 6, ["шести"] = 6,
        ["семь"] = 7, ["семи"] = 7, ["восемь"] = 8, ["восьми"] = 8, ["девять"] = 9, ["девяти"] = 9,
        ["десять"] = 10, ["десяти"] = 10, ["одиннадцать"] = 11, ["одиннадцати"] = 11,
        ["двенадцать"] = 12, ["двенадцати"] = 12, ["тринадцать"] = 13, ["тринадцати"] = 13,
        ["четырнадцать"] = 14, ["четырнадцати"] = 14, ["пятнадцать"] = 15, ["пятнадцати"] = 15,
        ["шестнадцать"] = 16, ["шестнадцати"] = 16, ["семнадцать"] = 17, ["семнадцати"] = 17,
        ["восемнадцать"] = 18, ["восемнадцати"] = 18, ["девятнадцать"] = 19, ["девятнадцати"] = 19
    };

    /// <summary>«тридцать» — 30, но и «тридцать пять» — 35: двухсловные идут первыми, иначе «тридцать» оборвёт фразу.</summary>
    private static readonly Dictionary<string, int> MinuteWords = new()
    {
        ["ноль ноль"] = 0, ["ноль пять"] = 5,
        ["пятнадцать"] = 15, ["пятнадцати"] = 15,
        ["двадцать пять"] = 25, ["двадцать"] = 20, ["двадцати"] = 20,
        ["тридцать пять"] = 35, ["тридцать"] = 30, ["тридцати"] = 30,
        ["сорок пять"] = 45, ["сорока пяти"] = 45, ["сорок"] = 40, ["сорока"] = 40,
        ["пятьдесят пять"] = 55, ["пятьдесят"] = 50
    };

    /// <summary>
    /// Builds a regex alternation of escaped literals, longest first, so a longer word wins over a
    /// shorter key that shares its start. The matched text is then an exact key for the dictionary
    /// lookups.
    /// </summary>
    private static string Alternatives(IEnumerable<string> words) =>
        string.Join('|', words.OrderByDescending(w => w.Length).Select(Regex.Escape));

    /// <summary>Числительные по-русски, «первого», «второго» и так далее.</summary>
    private static readonly string[] Ordinals =
    [
        "первого", "второго", "третьего", "четвертого", "пятого", "шестого", "седьмого", "восьмого", "девятого", "десятого",
        "одиннадцатого", "двенадцатого", "тринадцатого", "четырнадцатого", "пятнадцатого", "шестнадцатого", "семнадцатого", "восемнадцатого", "девятнадцатого",
        "двадцатого", "двадцать первого", "двадцать второго", "двадцать третьего", "двадцать четвертого", "двадцать пятого", "двадцать шестого",
        "двадцать седьмого", "двадцать восьмого", "двадцать девятого", "тридцатого", "тридцать первого"
    ];

    private static readonly Regex MonthDay = new(@"(?<![\d.])(\d{1,2})\s+(январ|феврал|март|апрел|ма[йя]|июн|июл|август|сентябр|октябр|ноябр|декабр)\w*");
    private static readonly Regex OrdinalDay = new($@"(?:^|\s)({Alternatives(Ordinals)})\s+(январ|феврал|март|апрел|ма[йя]|июн|июл|август|сентябр|октябр|ноябр|декабр)\w*");
    /// <summary>
    /// Day and month in digits, such as "14.05" or "14/05/2026". The lookahead skips a number right
    /// after "в" that reads as a time, so "в 10.30" stays for TakeTime.
    /// </summary>
    private static readonly Regex NumericDay = new(@"(?<![\d.:])(?!(?<=(?:^|\s)в\s+)(?:[01]?\d|2[0-3])\.\d{2}(?![./\d:]))(\d{1,2})[./](\d{1,2})(?:[./](\d{2,4}))?(?![\d:])");
    private static readonly Regex WeekDay = new($@"(?:^|\s)(?:в|во|на)?\s*({string.Join('|', Weekdays)})\w*");
    /// <summary>
    /// Relative offsets: digits or small number words with days, "день" alone, one week or two
    /// weeks.
    /// </summary>
    private static readonly Regex InDays = new(@"через\s+(\d+\s+(?:дня|дней|день)|(?:два|три|четыре|пять|шесть)\s+(?:дня|дней)|день|неделю|две\s+недели)(?=\s|$)");

    /// <summary>
    /// Takes only the first twelve ordinals, so "полвторого" captures "второго", which is at index
    /// 1.
    /// </summary>
    private static readonly Regex HalfHour =
        new($@"(?:^|\s)пол\s?({Alternatives(Ordinals.Take(12))})(?=\s|$)");
    /// <summary>
    /// The final lookahead rejects amounts such as "на 50 км" or "с 3 тыс", so they are not read as
    /// hours.
    /// </summary>
    private static readonly Regex DigitTime = new(@"(?:^|\s)(?:в|к|на|с)\s+(\d{1,2})(?:[:.\s-](\d{2}))?(?!\d)(?!\s*(?:км|мм|тыс|руб|₽|шт|дн|ден|л\b|лит))");
    private static readonly Regex WordTime = new($@"(?:^|\s)(?:в|к|на)\s+({Alternatives(Hours.Keys)})(?:\s+час\w*)?(?:\s+({Alternatives(MinuteWords.Keys)})(?:\s+минут\w*)?)?(?=\s|$)");

    public static (DateTime? Day, TimeSpan? Time) Find(string text, DateTime now)
    {
        // Lowercases the text, folds ё to е, turns the listed punctuation into spaces and pads
        // both ends, so whole words like " завтра " also match at the start or end.
        var s = " " + Regex.Replace(text.ToLowerInvariant().Replace('ё', 'е'), "[,;!?«»]", " ") + " ";
        s = Regex.Replace(s, @"\s+", " ");
        // Tuple elements evaluate left to right, so TakeTime sees the text after TakeDay has cut
        // the date out.
        return (TakeDay(ref s, now.Date), TakeTime(s));
    }

    private static DateTime? TakeDay(ref string s, DateTime today)
    {
        // Relative words win over any other date in the phrase. The padding spaces keep " завтра "
        // from matching inside "послезавтра".
        if (s.Contains(" послезавтра "))
            return Cut(ref s, " послезавтра ", today.AddDays(2));
        if (s.Contains(" завтра "))
            return Cut(ref s, " завтра ", today.AddDays(1));
        if (s.Contains(" сегодня "))
            return Cut(ref s, " сегодня ", today);

        var inDays = InDays.Match(s);
        if (inDays.Success)
        {
            // The first word sets the count: "две недели" gives 14, and "5 дней" parses to 5.
            var count = inDays.Groups[1].Value.Split(' ')[0] switch
            {
                "день" => 1, "два" => 2, "три" => 3, "четыре" => 4, "пять" => 5, "шесть" => 6,
                "неделю" => 7, "две" => 14, var w => int.Parse(w)
            };
            s = s.Remove(inDays.Index, inDays.Length);
            return today.AddDays(count);
        }

        var monthDay = MonthDay.Match(s);
        // A match that forms no real date, such as "31 июня", falls through to the next pattern
        // and is not cut.
        if (monthDay.Success && Dated(int.Parse(monthDay.Groups[1].Value), MonthOf(monthDay.Groups[2].Value), today) is { } monthed)
        {
            s = s.Remove(monthDay.Index, monthDay.Length);
            return monthed;
        }

        var ordinal = OrdinalDay.Match(s);
        if (ordinal.Success &&
            Dated(Array.IndexOf(Ordinals, ordinal.Groups[1].Value) + 1, MonthOf(ordinal.Groups[2].Value), today) is { } ordinaled)
        {
            s = s.Remove(ordinal.Index, ordinal.Length);
            return ordinaled;
        }

        var numeric = NumericDay.Match(s);
        if (numeric.Success && Dated(int.Parse(numeric.Groups[1].Value), int.Parse(numeric.Groups[2].Value), today) is { } numbered)
        {
            s = s.Remove(numeric.Index, numeric.Length);
            return numbered;
        }

        var week = WeekDay.Match(s);
        if (week.Success)
        {
            var target = Array.IndexOf(Weekdays, week.Groups[1].Value);
            // This is the weekday index minus today's DayOfWeek, wrapped to 0..6. On a Monday, "в
            // среду" gives 2, and the same weekday gives 0, which becomes 7.
            var ahead = (target - (int)today.DayOfWeek + 7) % 7;
            ahead = ahead == 0 ? 7 : (target - (int)today.DayOfWeek + 7) % 7;     // «в среду» второй раз — следующая
            s = s.Remove(week.Index, week.Length);
            return today.AddDays(ahead);
        }
        return null;
    }

    private static DateTime? Cut(ref string s, string word, DateTime day)
    {
        var at = s.IndexOf(word, StringComparison.Ordinal);
        // Removes the word but not its trailing space, so its neighbours stay separated by one
        // space.
        s = s.Remove(at, word.Length - 1);
        return day;
    }

    private static int MonthOf(string word) => Array.FindIndex(Months, m => word.StartsWith(m, StringComparison.Ordinal)) + 1;

    /// <summary>«2 июня» — а если уже прошла, это следующий.</summary>
    private static DateTime? Dated(int day, int month, DateTime today)
    {
        // Days are checked against this year's month length.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(today.Year, month))
            return null;
        var date = new DateTime(today.Year, month, day);
        // A date before today moves to next year: on 10 June, "2 июня" gives 2 June of the
        // following year. Today itself is kept.
        return date < today ? date.AddYears(1) : date;
    }

    /// <returns>null, если во фразе времени нет.</returns>
    private static TimeSpan? TakeTime(string s)
    {
        var half = HalfHour.Match(s);                       // «в полвторого» — это 13:30
        if (half.Success)
        {
            var hour = Array.IndexOf(Ordinals, half.Groups[1].Value);
            // Index 0 ("полпервого") means 12, giving 12:30. Any other index is the hour before
            // the one named, so "полвторого" gives 1, which Day turns into 13.
            return new TimeSpan(Day(hour == 0 ? 12 : hour, s), 30, 0);
        }

        var digits = DigitTime.Match(s);
        if (digits.Success)
        {
            var hour = int.Parse(digits.Groups[1].Value);
            // Hours above 23 move on to the word patterns, while minutes above 59 return no time
            // at all.
            if (hour <= 23)
            {
                var minute = digits.Groups[2].Success ? int.Parse(digits.Groups[2].Value) : 0;
                return minute > 59 ? null : new TimeSpan(Day(hour, s), minute, 0);
            }
        }

        var words = WordTime.Match(s);
        if (words.Success)
        {
            var minute = words.Groups[2].Success ? MinuteWords[words.Groups[2].Value] : 0;
            // Both lookups use the matched text, which is always a key because the pattern is
            // built from those keys.
            return new TimeSpan(Day(Hours[words.Groups[1].Value], s), minute, 0);
        }
        return null;
    }

    /// <summary>Час без уточнения — до семи это всё-таки вечер: «к семи» на автосервис — семь вечера, не утра.</summary>
    private static int Day(int hour, string s)
    {
        // " утра " keeps the hour, and " вечера " or " дня " add 12 below noon. Otherwise 1 to 7
        // become 13 to 19, so "в 3" is 15:00 and "в 8" stays 8:00.
        if (s.Contains(" утра ")) return hour;
        if (s.Contains(" вечера ") || s.Contains(" дня ")) return hour >= 12 ? hour : hour + 12;
        return hour is >= 1 and <= 7 ? hour + 12 : hour;
    }
}
