/*
 * Helpers for the call reports. Contact finds the first later call from the same number that was
 * outgoing or answered, returning null for an empty number key. CallsByDay turns a call list into
 * per-day counts using a caller-supplied lost predicate. LostCalls lists lost calls together with
 * their later contact, looked up from a dictionary prepared by the caller. Wait formats a delay,
 * for example 45 minutes as minutes, 90 minutes as 1.5 hours, 36 hours as 1.5 days.
 */
#nullable disable
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>Первый более поздний звонок с того же номера: наш исходящий или отвеченный входящий.</summary>
    static PhoneCall Contact(PhoneCall missed, IEnumerable<PhoneCall> calls) =>
        missed.NumberKey.Length == 0
            ? null
            : calls.FirstOrDefault(c => c.NumberKey == missed.NumberKey && c.StartedAt > missed.StartedAt
                && (c.Direction == CallDirection.Outgoing || c.Answered));

    static ReportTable CallsByDay(DateTime from, DateTime to, List<PhoneCall> calls, Func<PhoneCall, bool> lost)
    {
        var table = new ReportTable("Звонки", Period(from, to), [
            new("День", ReportColumnKind.Date), new("Входящих", ReportColumnKind.Number), new("Отвечено", ReportColumnKind.Number),
            new("Пропущено", ReportColumnKind.Number), new("Перезвонили за 30 мин", ReportColumnKind.Number),
            new("Потеряно", ReportColumnKind.Number), new("Потеряно от входящих", ReportColumnKind.Percent),
            new("Исходящих", ReportColumnKind.Number)]);
        // Days without any call get no row. Grouping uses the calendar date of StartedAt.
        foreach (var day in calls.GroupBy(c => c.StartedAt.Date).OrderBy(g => g.Key))
        {
            var incoming = day.Count(c => c.Direction == CallDirection.Incoming);
            var missed = day.Where(c => c.Missed).ToList();
            // The lost predicate is applied only to missed calls, so the called-back count is
            // missed minus lost.
            var lostCount = missed.Count(lost);
            table.Add(day.Key, incoming, day.Count(c => c.Direction == CallDirection.Incoming && c.Answered), missed.Count,
                missed.Count - lostCount, lostCount, Share(lostCount, incoming), day.Count(c => c.Direction == CallDirection.Outgoing));
        }
        // The lost share is recomputed from the summed counts rather than averaged from daily
        // percentages; for example, 3 lost of 40 incoming gives 7.5.
        table.AddTotals("Итого", table.Sum(1), table.Sum(2), table.Sum(3), table.Sum(4), table.Sum(5),
            Share(table.Sum(5), table.Sum(1)), table.Sum(7));
        table.Notes.Add("Потерянный — пропущенный звонок, по которому за 30 минут не связались: приёмка не перезвонила на этот номер " +
                        "и следующий звонок с него не был отвечен. Звонок со скрытого номера перезвонить нельзя — он потерянный. " +
                        "Звонки — только телефона приёмки, привязанного к программе.");
        return table;
    }

    static ReportTable LostCalls(DateTime from, DateTime to, List<PhoneCall> lost, Dictionary<int, PhoneCall> contacts)
    {
        var table = new ReportTable("Потерянные звонки", Period(from, to), [
            new("Когда", ReportColumnKind.DateTime), new("Номер", ReportColumnKind.Text), new("Клиент", ReportColumnKind.Text),
            new("Кто был в программе", ReportColumnKind.Text), new("Связались позже", ReportColumnKind.Text)]);
        foreach (var call in lost)
        {
            // The dictionary indexer throws if a lost call has no entry, so the caller must supply
            // every lost call id, with null where no contact was found.
            var contact = contacts[call.Id];
            // With no contact, an empty number key means the number was hidden; otherwise the text
            // says nobody got in touch.
            var later = contact != null
                ? $"{contact.StartedAt:dd.MM HH:mm}, через {Wait(contact.StartedAt - call.StartedAt)}"
                : call.NumberKey.Length == 0 ? "номер скрыт" : "нет";
            table.Add(call.StartedAt, call.Number.Length > 0 ? call.Number : "скрыт", call.Client?.Name, call.Employee?.FullName, later);
        }
        table.Notes.Add("Пропущенные звонки, по которым за 30 минут не связались. «Связались позже» — первый звонок на этот номер " +
                        "или отвеченный звонок с него в течение недели.");
        return table;
    }

    /// <summary>Сколько ждали: минуты, часы или дни.</summary>
    static string Wait(TimeSpan wait) =>
        wait.TotalHours < 1 ? $"{(int)wait.TotalMinutes} мин"
        : wait.TotalDays < 1 ? $"{wait.TotalHours:0.#} ч"
        : $"{wait.TotalDays:0.#} дн.";
}
