using System.Globalization;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Maintenance;

/// <summary>Строка регламента для автомобиля со статусом «пора».</summary>
public sealed record MaintenanceRow(
    MaintenanceItem Item,
    MaintenanceDue Due,
    DateTime? LastDate,
    int? LastMileage,
    int? LastOrderId,
    bool LastElsewhere,
    string? LastWork,
    int? KmLeft,
    DateTime? DueDate);

/// <summary>
/// Расчёт сроков регламентного обслуживания автомобиля и тексты статусов.
/// </summary>
public static class MaintenanceSchedule
{
    /// <summary>Срок приближается: по календарю — за месяц, по пробегу — за 15% интервала.</summary>
    public const int SoonDays = 30;

    /// <summary>
    /// Статус позиции регламента по последней выполненной работе, текущему пробегу и сегодняшней дате.
    /// </summary>
    public static MaintenanceRow Evaluate(
        MaintenanceItem item,
        DateTime today,
        int? mileageNow,
        DateTime? lastDate,
        int? lastMileage,
        int? lastOrderId,
        bool lastElsewhere,
        string? lastWork,
        bool inThisOrder)
    {
        if (inThisOrder)
            return new MaintenanceRow(item, MaintenanceDue.InThisOrder, lastDate, lastMileage, lastOrderId, lastElsewhere, lastWork, null, null);

        if (lastDate is null)
            return new MaintenanceRow(item, MaintenanceDue.Unknown, null, null, null, false, null, null, null);

        var kmLeft = item.IntervalKm is { } intervalKm && lastMileage is { } from && mileageNow is { } now
            ? from + intervalKm - now
            : (int?)null;

        var dueDate = item.IntervalMonths is { } months ? lastDate.Value.Date.AddMonths(months) : (DateTime?)null;

        var overdue = kmLeft < 0 || dueDate < today.Date;
        // за 15% интервала (и не меньше 1000 км) — «скоро», по календарю — за месяц
        var soon = kmLeft <= Math.Max(1000, (item.IntervalKm ?? 0) * 15 / 100)
                   || dueDate <= today.Date.AddDays(SoonDays);

        return new MaintenanceRow(item,
            overdue ? MaintenanceDue.Overdue : soon ? MaintenanceDue.Soon : MaintenanceDue.Ok,
            lastDate, lastMileage, lastOrderId, lastElsewhere, lastWork, kmLeft, dueDate);
    }

    /// <summary>
    /// Пробег на дату по известным пробегам автомобиля: средняя скорость между первой и последней точкой,
    /// продолженная вперёд от последней точки и округлённая до 100 км.
    /// <c>null</c> — известных пробегов меньше двух, между ними меньше 60 дней или пробег не вырос.
    /// </summary>
    public static int? EstimateMileage(IEnumerable<(DateTime Date, int Mileage)> known, DateTime today)
    {
        var pts = known.OrderBy(p => p.Date).ToList();
        if (pts.Count < 2) return null;
        var (firstDate, firstMileage) = pts[0];
        var (lastDate, lastMileage) = pts[^1];
        var span = (lastDate.Date - firstDate.Date).TotalDays;
        if (span < 60 || lastMileage <= firstMileage) return null;
        var rate = (double)(lastMileage - firstMileage) / span;
        // от последнего известного пробега — только вперёд, назад не ходим
        return lastMileage + (int)Math.Round(rate * Math.Max(0, (today.Date - lastDate.Date).TotalDays) / 100d) * 100;
    }

    /// <summary>Статус в одну строку — для регламентной страницы.</summary>
    public static string DueText(MaintenanceRow row) => row.Due switch
    {
        MaintenanceDue.Overdue => row.KmLeft < 0 ? "пора: +" + Km(-row.KmLeft.Value) : "пора: срок прошёл",
        MaintenanceDue.Soon => row.KmLeft is { } km && km <= Math.Max(1000, (row.Item.IntervalKm ?? 0) * 15 / 100)
            ? "скоро: " + Km(Math.Max(0, km))
            : $"скоро: до {row.DueDate:dd.MM.yyyy}",
        MaintenanceDue.InThisOrder => "в этом наряде",
        MaintenanceDue.Ok => "в норме",
        _ => "нет данных",
    };

    public static string DetailText(MaintenanceRow row)
    {
        var last = row.LastDate is { } d
            ? $"{d:dd.MM.yyyy}" + (row.LastMileage is { } m ? " на " + Km(m) : "") + (row.LastElsewhere ? " (не у нас)" : "")
            : "у нас не меняли";
        var interval = IntervalText(row.Item);
        return interval.Length == 0 ? last : last + " · " + interval;
    }

    public static string IntervalText(MaintenanceItem item)
    {
        var parts = new List<string>();
        if (item.IntervalKm is { } km) parts.Add(Km(km));
        if (item.IntervalMonths is { } months) parts.Add(MonthsText(months));
        return parts.Count == 0 ? "" : "каждые " + string.Join(" / ", parts);
    }

    public static string MonthsText(int months) => months % 12 == 0
        ? (months / 12) switch
        {
            1 => "1 год",
            >= 2 and <= 4 => $"{months / 12} года",
            var n => $"{n} лет",
        }
        : $"{months} мес.";

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static string Km(int km) => km.ToString("#,0", Ru) + " км";
}
