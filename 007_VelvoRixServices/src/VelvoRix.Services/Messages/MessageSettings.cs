using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Messages;

/// <summary>
/// Шаблоны и расписание сообщений клиентам в мессенджер.
/// </summary>
public sealed partial record MessageSettings(IReadOnlyDictionary<ClientMessageKind, MessageKindSettings> Kinds,
    int ReminderHour, int TireDaysBefore,
    int QuietFrom, int QuietTo,
    bool QrOnOrder, bool QrOnTireAct)
{
    /// <summary>Шаблоны и расписания, которыми можно распоряжаться.</summary>
    public static readonly IReadOnlyList<ClientMessageKind> Settable =
    [
        ClientMessageKind.RecordConfirmed,
        ClientMessageKind.RecordReminder,
        ClientMessageKind.CarReady,
        ClientMessageKind.TiresEnding,
        ClientMessageKind.TiresOverdue,
    ];

    /// <summary>Начальные тексты и расписания.</summary>
    public static readonly MessageSettings Default = new(new Dictionary<ClientMessageKind, MessageKindSettings>
    {
        [ClientMessageKind.RecordConfirmed] = new(true,
            "Здравствуйте, {имя}! Вы записаны на {дата} в {время}: {машина}. {сервис}, {телефон сервиса}"),
        [ClientMessageKind.RecordReminder] = new(true,
            "Напоминаем: {дата} в {время} ждём вас — {машина}. Если планы изменились, позвоните: {телефон сервиса}. {сервис}"),
        [ClientMessageKind.CarReady] = new(true,
            "Здравствуйте, {имя}! {машина} готова, можно забирать. К оплате {к оплате}. {сервис}, {телефон сервиса}"),
        [ClientMessageKind.TiresEnding] = new(true,
            "Напоминаем: срок хранения ваших шин № {номер шин} — до {срок}. Заберите их или продлите хранение. {сервис}, {телефон сервиса}"),
        [ClientMessageKind.TiresOverdue] = new(true,
            "Срок хранения ваших шин № {номер шин} закончился {срок}. Хранение сверх срока оплачивается — заберите их, пожалуйста. {сервис}, {телефон сервиса}"),
    }, ReminderHour: 10, TireDaysBefore: 7, QuietFrom: 21, QuietTo: 9, QrOnOrder: true, QrOnTireAct: true);
}

/// <summary>Один вид сообщения: шлётся ли вообще, текст и (где имеет смысл) когда.</summary>
public sealed record MessageKindSettings(bool Enabled, string Text)
{
    /// <summary>За сколько дней до события.</summary>
    public int? Days { get; init; }

    /// <summary>В какое время.</summary>
    public TimeOnly? At { get; init; }

    /// <summary>За сколько часов до визита (альтернатива <see cref="Days"/> для напоминания о записи).</summary>
    public int? HoursBefore { get; init; }
}
