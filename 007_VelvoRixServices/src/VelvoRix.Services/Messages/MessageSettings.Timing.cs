using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Messages;

public sealed partial record MessageSettings
{
    /// <summary>Настройка вида сообщения; если в сохранённом наборе его нет — взятая из <see cref="Default"/>.</summary>
    public MessageKindSettings Of(ClientMessageKind kind) => Kinds.GetValueOrDefault(kind) ?? Default.Kinds.GetValueOrDefault(kind) ?? new MessageKindSettings(true, "");

    /// <summary>За сколько дней: без своей настройки для <see cref="ClientMessageKind.TiresEnding"/> — общая <see cref="TireDaysBefore"/>, для остальных — 1.</summary>
    public int DaysOf(ClientMessageKind kind) => Of(kind).Days ?? (kind == ClientMessageKind.TiresEnding ? TireDaysBefore : 1);

    public TimeOnly AtOf(ClientMessageKind kind) => Of(kind).At ?? new TimeOnly(ReminderHour, 0);

    /// <summary>Когда напоминать о записи: за заданное число часов, иначе за заданное число дней в заданное время.</summary>
    public DateTime ReminderOf(DateTime start) => Of(ClientMessageKind.RecordReminder).HoursBefore is { } hoursBefore
        ? start.AddHours(-hoursBefore)
        : start.Date.AddDays(-DaysOf(ClientMessageKind.RecordReminder)).Add(AtOf(ClientMessageKind.RecordReminder).ToTimeSpan());

    public DateTime EndingOf(DateTime until) => until.Date.AddDays(-DaysOf(ClientMessageKind.TiresEnding)).Add(AtOf(ClientMessageKind.TiresEnding).ToTimeSpan());

    public DateTime OverdueOf(DateTime until) => until.Date.AddDays(DaysOf(ClientMessageKind.TiresOverdue)).Add(AtOf(ClientMessageKind.TiresOverdue).ToTimeSpan());

    public bool IsQuiet(DateTime now) => QuietFrom != QuietTo
        && (QuietFrom <= QuietTo
            ? now.Hour >= QuietFrom && now.Hour < QuietTo
            : now.Hour >= QuietFrom || now.Hour < QuietTo);
}
