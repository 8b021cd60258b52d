using System;
using System.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public sealed partial class MessageKindRow : ObservableObject
{
    /// <param name="today">День, от которого начислены и дата записи в примере, и срок хранения:
    /// оба в примере считаются от него, иначе после полуночи пример указывал бы не на то,
    /// что покажут доска и журнал.</param>
    public MessageKindRow(ClientMessageKind kind, MessageKindSettings? settings, DateTime today)
    {
        _today = today;
        Kind = kind;
        // A kind with no stored settings starts from the defaults for that kind.
        var s = settings ?? MessageSettings.Default.Of(kind);
        Enabled = s.Enabled;
        Text = s.Text;
        Days = s.Days?.ToString() ?? "";
        At = s.At?.ToString("HH\\:mm") ?? "";
        Hours = s.HoursBefore?.ToString() ?? "";
        // The reminder's form follows whether hours were stored. Without them it is the
        // day-and-time form.
        ByHours = s.HoursBefore is not null;
    }

    public ClientMessageKind Kind { get; }

    /// <summary>Название вида для галочки на доске сообщений. Названия видов в
    /// журнале живут в <see cref="ClientMessageService.CaptionOf"/> —
    /// таблица одна, чтобы вид в переписке, в журнале и в доске не разошёлся.</summary>
    public string Caption => ClientMessageService.CaptionOf(Kind);

    /// <summary>
    /// Only these three kinds have a schedule. For the others ToSettings keeps just Enabled and
    /// Text.
    /// </summary>
    public bool IsTimed => Kind is ClientMessageKind.RecordReminder
        or ClientMessageKind.TiresEnding or ClientMessageKind.TiresOverdue;

    /// <summary>Напоминание о записи — по часам ИЛИ по дню и времени.</summary>
    public bool IsReminder => Kind == ClientMessageKind.RecordReminder;

    public bool IsTires => IsTimed && !IsReminder;

    /// <summary>Без настроек уходит само: сразу при записи или когда готово.</summary>
    public string? FixedWhen => Kind switch
    {
        ClientMessageKind.RecordConfirmed => "сразу, как только клиента записали",
        ClientMessageKind.CarReady => "когда в наряде нажмут «Сообщить: машина готова»",
        _ => null
    };

    /// <summary>Та же строка, но за точкой-разделителем — чтобы без неё не оставалось
    /// висячее «·».</summary>
    public string FixedWhenTail => FixedWhen is { } tail ? "  ·  " + tail : "";

    /// <summary>Слово перед числом дней: после конца срока — «через», иначе «за».</summary>
    public string DaysWord => Kind == ClientMessageKind.TiresOverdue ? "через" : "за";

    public string DaysCaption => Kind switch
    {
        ClientMessageKind.TiresEnding => "дн. до конца срока хранения, в",
        ClientMessageKind.TiresOverdue => "дн. после конца срока, в",
        _ => "дн. до дня записи, в"
    };

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    [ObservableProperty]
    public partial string Text { get; set; }

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>За сколько дней до записи или до конца срока хранения (после конца
    /// срока — через сколько). Строкой, как ввели: разбирается при сохранении.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Example))]
    public partial string Days { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Example))]
    public partial string At { get; set; }

    /// <summary>За сколько часов до записи — только у напоминания и только его вторая
    /// форма.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Example))]
    public partial string Hours { get; set; }

    /// <summary>Форма напоминания о записи: по часам или по дню и времени.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ByDays), nameof(Example))]
    public partial bool ByHours { get; set; }

    /// <summary>
    /// This mirrors ByHours, so setting either flag flips the other.
    /// </summary>
    public bool ByDays { get => !ByHours; set => ByHours = !value; }

    /// <summary>Пример того, когда уйдёт сообщение.
    /// Пока ввод не разобран или у вида нет сроков — пусто.</summary>
    public string? Example
    {
        get
        {
            if (!IsTimed)
            {
                return null;
            }

            // Hours that are not a number give no example, not an error.
            int? hours = int.TryParse(Hours, out var h) ? h : null;

            if (IsReminder && ByHours)
            {
                // With the record on Friday at 14:00 and 2 hours, the reminder is Friday at 12:00.
                return hours is { } n
                    ? $"Например: запись на {Day(Record)} → напоминание {Day(Record.AddHours(-n))}"
                    : null;
            }

            if (!int.TryParse(Days, out var n2) || TimeOf(At) is not { } t)
            {
                return null;
            }

            // Overdue counts days after the storage term, the others count days before. For 3 days
            // at 10:00, the ending notice comes 3 days before 30.04 and the overdue one 3 days
            // after.
            return Kind switch
            {
                ClientMessageKind.RecordReminder => $"Например: запись на {Day(Record)} → напоминание {Day(Record.Date.AddDays(-n2).Add(t.ToTimeSpan()))}",
                ClientMessageKind.TiresEnding => $"Например: срок хранения до {Term:dd.MM} → напоминание {Day(Term.AddDays(-n2).Add(t.ToTimeSpan()))}",
                _ => $"Например: срок хранения до {Term:dd.MM} → сообщение {Day(Term.AddDays(n2).Add(t.ToTimeSpan()))}"
            };
        }
    }

    /// <summary>Запись в примере — в ближайшую пятницу после сегодняшнего дня, в 14:00.</summary>
    private DateTime Record
    {
        get
        {
            // If today is Wednesday: (5 − 3 + 7) % 7 = 2, so Friday. On a Friday the result is 0,
            // which becomes 7, so it is always a future Friday.
            var add = ((int)DayOfWeek.Friday - (int)_today.DayOfWeek + 7) % 7;
            return _today.AddDays(add == 0 ? 7 : add).AddHours(14);
        }
    }

    /// <summary>Срок хранения в примере — ближайшее 30 апреля.</summary>
    private DateTime Term => new(_today.Month <= 4 ? _today.Year : _today.Year + 1, 4, 30);

    private readonly DateTime _today;

    /// <summary>
    /// Russian culture gives the weekday and month names in examples.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Строка-пример.</summary>
    private static string Said(string what, DateTime record, string then, DateTime at)
        => $"{what} {Day(record)} {then} {Day(at)}";

    private static string Day(DateTime at) => at.ToString("ddd dd.MM 'в' HH:mm", Ru);

    /// <summary>Время суток из ввода: «10», «10:30», «10.30», «1030».
    /// Без минут — ровно час.
    /// </summary>
    public static TimeOnly? TimeOf(string? text)
    {
        // "1030" has 4 digits in one part, so it splits into 10 and 30. "10" has 2 digits and
        // becomes 10:00. "10.30" splits on the dot.
        var digits = new string((text ?? "").Where(char.IsAsciiDigit).ToArray());
        var parts = (text ?? "").Split([':', '.', ',', ' ', '-'], StringSplitOptions.RemoveEmptyEntries);

        (string h, string m) value = parts.Length == 2
            ? (parts[0], parts[1])
            : digits.Length is 3 or 4 && parts.Length == 1
                ? (digits[..^2], digits[^2..])
                : (digits, "0");

        // Values out of range return null, for example "25" or "1075" (75 minutes).
        return int.TryParse(value.h, out var h) && int.TryParse(value.m, out var m)
               && h is >= 0 and <= 23 && m is >= 0 and <= 59
            ? new TimeOnly(h, m)
            : null;
    }

    public MessageKindSettings ToSettings()
    {
        if (!IsTimed)
        {
            return new(Enabled, Text);
        }

        // Hours are required in this form. No range check is made here.
        if (IsReminder && ByHours)
        {
            // Пустое число не превращаем в «не спрашивать» — ловим явно, в понятных словах.
            return new(Enabled, Text)
            {
                HoursBefore = int.TryParse(Hours, out var h)
                    ? h
                    : throw new ServiceException("Напоминание о записи: за сколько часов — целое число, например 2.")
            };
        }

        // Both days and time are required, and either failure throws. Days may be any integer.
        return new(Enabled, Text)
        {
            Days = int.TryParse(Days, out var d)
                ? d
                : throw new ServiceException($"«{Caption}»: дней — целое число, например 1."),
            At = TimeOf(At) ?? throw new ServiceException($"«{Caption}»: время — например 10:00.")
        };
    }

    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;
}
