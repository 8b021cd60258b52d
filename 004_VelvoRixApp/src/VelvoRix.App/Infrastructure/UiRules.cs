using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VelvoRix.App.Infrastructure;

/// <summary>Правила раскладки, которые не должны зависеть от контейнера.</summary>
public static class UiRules
{
    /// <summary>Формы: одна колонка до этой ширины, две — от неё и дальше.</summary>
    public const double FormTwoColumnsFrom = 682;

    /// <summary>Боковая колонка заказа по ширине окна.</summary>
    public static double OrderSide(double page) => page >= 1400 ? 340 : page >= 1100 ? 300 : 280;

    /// <summary>Колонка инфо в карточке записи.</summary>
    public static double DetailSide(double page) => page >= 1000 ? 340 : page >= 800 ? 300 : 280;

    /// <summary>Ширина списка разделов: на широком окне вкладки не теряются вправо.</summary>
    public static double TabsList(double page) => page >= 800 ? 240 : 190;

    /// <summary>Колонки, которые стоит свернуть, чтобы остальные поместились вместе с кнопкой «ещё».</summary>
    public static IReadOnlyList<int> ColumnsToFold(IReadOnlyList<(double Width, int Rank)> columns, double room, double moreWidth)
    {
        var width = columns.Sum(c => c.Width);
        var folded = new List<int>();

        // If everything fits, nothing folds and no room is reserved for the "more" button.
        if (width <= room)
            return folded;

        // Сворачиваются только колонки с рангом: первой уходит с большим рангом, при равном — правая.
        foreach (var index in Enumerable.Range(0, columns.Count)
                     .Where(i => columns[i].Rank > 0)
                     .OrderByDescending(i => columns[i].Rank)
                     .ThenByDescending(i => i))
        {
            // Once columns fold, the "more" button must fit too. Example: widths 100/80/60, ranks
            // 0/1/2, room 200, more 30. Fold index 2 (180+30>200), then index 1 (100+30≤200
            // stops), giving [2,1]. Rank-0 columns never fold, so the result may still overflow.
            if (width + moreWidth <= room)
                break;

            folded.Add(index);
            width -= columns[index].Width;
        }

        return folded;
    }

    /// <summary>На какой сдвиг вьюпорта встаёт линия дня, чтобы оставаться по центру вида.</summary>
    public static double DayScroll(double lineTop, double seenHeight, double scrollable) =>
        System.Math.Clamp(lineTop - seenHeight / 2, 0, System.Math.Max(0, scrollable));

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so the list starts with Sunday.
    /// </summary>
    private static readonly string[] Weekdays = ["вс", "пн", "вт", "ср", "чт", "пт", "сб"];

    /// <summary>«сегодня», «завтра» или «5 мая (пт)» — во всём, что видит человек.</summary>
    public static string BookingDay(System.DateTime day, System.DateTime today) =>
        (day.Date - today.Date).Days switch
        {
            0 => "сегодня",
            1 => "завтра",
            _ => $"{day.Day} {MonthGenitive(day)} ({Weekdays[(int)day.DayOfWeek]})",
        };

    /// <summary>«5 мая», а не «5 May» и не «мая 2026».</summary>
    /// <remarks><c>MonthNames</c> дают именительное «Май» вне контекста даты — по-русски так в записи не пишут.</remarks>
    private static string MonthGenitive(System.DateTime day) =>
        CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.MonthGenitiveNames[day.Month - 1];

    /// <summary>Строка «Клиент записан» на карточках: ближайшая запись и сколько ещё; без записей — null.</summary>
    public static string? BookingNotice(System.Collections.Generic.IReadOnlyList<System.DateTime> starts, System.DateTime today)
    {
        // Null lets the card hide the line when there are no bookings.
        if (starts.Count == 0)
            return null;

        // starts must be in ascending order, because the first is shown as the nearest. With three
        // starts, the text ends with "· ещё 2".
        var notice = $"Записан на {BookingDay(starts[0], today)}, {starts[0]:HH:mm}";
        return starts.Count == 1 ? notice : $"{notice} · ещё {starts.Count - 1}";
    }

    /// <summary>Исполнитель из «ФИО — должность» для строки «Сделал».</summary>
    public static string ShortPost(string? name)
    {
        // Ordinal search for space–em dash–space. With no separator, or one at position 0, the
        // name is returned whole.
        var dash = name?.IndexOf(" — ", System.StringComparison.Ordinal) ?? -1;
        return dash > 0 ? name![..dash] : name!;
    }

    /// <summary>Заголовок истории машины: что проверить по регламенту и по рекомендациям, а если нечего — заданный заголовок.</summary>
    public static string CarHistoryNotice(int due, int open, string header)
    {
        // Zero and negative counts are both treated as nothing to check.
        if (due <= 0 && open <= 0)
            return header;

        var parts = new List<string>();
        if (due > 0)
            parts.Add($"по регламенту {due}");
        if (open > 0)
            parts.Add($"рекомендации {open}");

        return "Есть что проверить: " + string.Join(", ", parts);
    }
}
