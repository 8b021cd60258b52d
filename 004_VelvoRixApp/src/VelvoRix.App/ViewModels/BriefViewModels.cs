/*
 * Builds the view-model rows for the daily brief screen: a shift editor, summary rows, cashier
 * note rows and missed-call rows. TodayShiftViewModel writes back only the rows whose shift flag
 * was toggled since they were built. BriefRow and BriefNoteRow switch on an item's kind or action
 * to produce title, detail, glyph and tone strings for binding. BriefNoteRow sends a picked order
 * choice back through a callback on the UI dispatcher. MissedCall formats its own detail line.
 */
using System.Windows;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>График смены: показать, кто сегодня на смене, ставится вручную.</summary>
public partial class TodayShiftRow(Employee employee, bool isOnShift) : ObservableObject
{
    public Employee Employee { get; } = employee;
    /// <summary>
    /// Keeps the starting value so SaveAsync can tell which rows the user actually changed.
    /// </summary>
    public bool WasOnShift { get; } = isOnShift;
    [ObservableProperty]
    public partial bool IsOnShift { get; set; } = isOnShift;
}

public class TodayShiftViewModel(ShiftService shifts, DateTime day, List<TodayShiftRow> rows)
    : EditorViewModel
{
    public override string Title => $"Кто в смене {day:dd.MM.yyyy}";
    public List<TodayShiftRow> Rows { get; } = rows;

    protected override async Task SaveAsync()
    {
        // Unchanged rows cause no calls; each changed row gets one SetAsync, awaited one after
        // another in list order.
        foreach (var row in Rows.Where(r => r.IsOnShift != r.WasOnShift))
            await shifts.SetAsync(row.Employee.Id, day, row.IsOnShift);
    }
}

/// <summary>Одна строка сводки за день.</summary>
public sealed record BriefRow(BriefItem Item)
{
    public string Title => Item.Title;
    public string Detail => Item.Detail;

    public string Glyph => Item.Kind switch
    {
        BriefKind.MissedCall => "\uE7BA",
        BriefKind.PartsArrived or BriefKind.Delivery => "\uE7B8",
        BriefKind.Unpaid => "\uE717",
        _ => "\uE804",
    };

    /// <summary>
    /// The first matching arm wins, and some arms also test the text. For example, a Due item whose
    /// title starts with "Срок выдачи прошёл" is "Bad", while other Due items fall through to
    /// "Plain".
    /// </summary>
    public string Tone => Item.Kind switch
    {
        BriefKind.MissedCall => "Bad",
        BriefKind.PartsArrived when Item.Title.Contains("можно работать") => "Good",
        BriefKind.Unpaid => "Warning",
        BriefKind.Due when Item.Title.StartsWith("Срок выдачи прошёл") => "Bad",
        BriefKind.Delivery when Item.Detail?.Contains("опаздывает") == true => "Warning",
        _ => "Plain",
    };

    /// <summary>Куда ведёт нажатие на строку.</summary>
    public string Action => Item.Kind switch
    {
        BriefKind.MissedCall => "Открыть наряд",
        BriefKind.Unpaid => Item.Phone is { Length: > 0 } ? "Перезвонить" : "Открыть",
        BriefKind.Delivery => "Склад",
        _ => "Открыть",
    };
}

/// <summary>Одна заметка кассира в сводке.</summary>
public sealed class BriefNoteRow
{
    private NoteItem Item => Note.Item;
    public BriefNote Note { get; }

    public string Title
    {
        get
        {
            // OrderTitle takes priority. Otherwise Who is used with its first letter raised, so
            // "иванов" becomes "Иванов", and an empty Who gets a fixed placeholder.
            var who = Note.OrderTitle
                ?? (Item.Who.Length == 0 ? "Без машины и клиента"
                    : char.ToUpper(Item.Who[0]) + Item.Who[1..]);
            return Item.Action switch
            {
                NoteAction.Issue => who + " — выдать",
                NoteAction.WaitParts => who + " — ждёт запчасти",
                NoteAction.Call => who + " — перезвонить",
                _ => who,
            };
        }
    }

    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (Item.Details.Length > 0)
                parts.Add(char.ToUpper(Item.Details[0]) + Item.Details[1..]);
            // The closed check comes first, so a closed order never shows the binding or choices
            // hint. For example, details "масло" on a hand-bound open order give "Масло · наряд
            // выбран вручную".
            if (Note.OrderClosed)
                parts.Add("наряд уже проведён");
            else if (Item.OrderId is not null)
                parts.Add(Item.ByHand ? "наряд выбран вручную" : "наряд найден сам — проверьте");
            else if (Note.Choices.Count > 0)
                parts.Add("подходят несколько нарядов");
            return string.Join(" · ", parts);
        }
    }

    public string Glyph => Item.Action switch
    {
        NoteAction.Issue => "\uE804",
        NoteAction.WaitParts => "\uE7B8",
        NoteAction.Call => "\uE717",
        _ => "\uE8BD",
    };

    /// <summary>«Выдать» уже можно нажать — зелёным. Закрытый наряд ничего не требует: серый.</summary>
    public string Tone => Note.OrderClosed ? "Plain" : Item.Action switch
    {
        NoteAction.Issue => "Good",
        NoteAction.Call => "Warning",
        _ => "Plain",
    };

    /// <summary>Выбирать есть из чего, пока наряд не привязан, а кандидаты есть.</summary>
    public bool HasChoices => Item.OrderId is null && Note.Choices.Count > 0;

    /// <summary>Наряд привязан — его можно открыть.</summary>
    public bool HasOrder => Item.OrderId is not null;

    public IReadOnlyList<BriefChoice> Choices => Note.Choices;

    private BriefChoice? _choice
        ;
    public BriefChoice? Choice
    {
        get => _choice;
        set
        {
            // A null or repeated pick is ignored, so choosing the same item again does not run the
            // callback twice.
            if (value is null || value == _choice) return;
            _choice = value;
            // The callback is queued on the UI dispatcher with this row and the chosen Id and is
            // not awaited, so the setter returns at once.
            Application.Current.Dispatcher.BeginInvoke(() => chooseAsync(this, value.Id));
        }
    }

    private readonly Func<BriefNoteRow, int, Task> chooseAsync;

    public BriefNoteRow(BriefNote note, Func<BriefNoteRow, int, Task> choose)
    {
        Note = note;
        chooseAsync = choose;
    }
}

/// <summary>
/// Detail picks the first case that holds. A known number gives "number, time". A call whose raw
/// number is missing from the base says so. A call with no number at all shows only the time.
/// </summary>
public sealed record MissedCall(PhoneCall Call, string? Who, string? Number, string When)
{
    /// <summary>
    /// Номер и время звонка; звонок с номером, которого нет в базе, так и подписан.
    /// </summary>
    public string Detail
        => Number is not null ? $"{Number}, {When}"
            : Call.Number.Length > 0 ? $"Номера нет в базе, {When}" : When;
}
