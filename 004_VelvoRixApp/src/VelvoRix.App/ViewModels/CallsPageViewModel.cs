using System.Globalization;
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>The calls journal: the calls of a period, filtered by kind and by a search, and how
/// many of them are still waiting to be called back.</summary>
public partial class CallsPageViewModel(CallLogService calls, PhoneLinkUi phone, IClock clock) : ObservableObject, ILoadable
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private CallLogService _calls = calls;
    private PhoneLinkUi _phone = phone;
    private IClock _clock = clock;
    private readonly Debouncer _typing = new(TimeSpan.FromMilliseconds(350));
    private bool _listening;
    /// <summary>The first kind is chosen while it is being wired, before the session is loaded;
    /// loading is explicit (<see cref="LoadAsync"/>), so the change must not load it then.</summary>
    private bool _choosingFirstKind;

    /// <summary>Day headings, cached per date so that a refresh reuses the same object; an entry is
    /// rebuilt only when the day's title has changed since (today has become yesterday).</summary>
    private readonly Dictionary<DateTime, CallDay> _days = [];

    /// <summary>Default window: the last seven days.</summary>
    [ObservableProperty] private DateTime? _from = clock.Now.Date.AddDays(-6);
    [ObservableProperty] private DateTime? _to = clock.Now.Date;
    [ObservableProperty] private string? _search;
    public RowList<CallRow> Rows { get; } = [];
    [ObservableProperty] private CallRow? _selected;
    /// <summary>The summary line under the table.</summary>
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _summaryCount = "";
    [ObservableProperty] private string _summaryWord = "";
    [ObservableProperty] private string _summaryMissedLead = "";
    [ObservableProperty] private string _summaryMissed = "";
    [ObservableProperty] private string _summaryNote = "";

    /// <summary>How many of the shown calls have not been called back.</summary>
    [ObservableProperty] private int _notCalledBack;

    public IReadOnlyList<Choice<CallKind>> Kinds { get; } =
        [.. Enum.GetValues<CallKind>().Select(k => new Choice<CallKind>(k, AuditFormatter.EnumCaption(k)))];

    [ObservableProperty] private Choice<CallKind>? _selectedKind;

    /// <summary>Changing the kind reloads, except while <see cref="LoadAsync"/> picks the first one.</summary>
    partial void OnSelectedKindChanged(Choice<CallKind>? value)
    {
        if (!_choosingFirstKind)
            Reload();
    }

    /// <summary>
    /// Nothing awaits this method, so a failure is logged here instead of escaping.
    /// </summary>
    private async void Reload()
    {
        try { await Refresh(null); }
        catch (Exception e) { Serilog.Log.Warning(e, "Calls were not reloaded"); }
    }

    /// <summary>Debounced: each keystroke restarts the pause, and the base is re-read only once
    /// the text has stopped changing for a while.</summary>
    partial void OnSearchChanged(string? value) => _typing.Run(() => Refresh(null));

    /// <summary>Loads the calls. The first load also starts listening to the phone link, which
    /// reports newly recorded calls, so the list refreshes by itself.</summary>
    public async Task LoadAsync()
    {
        if (SelectedKind is null)
        {
            // The flag is raised only around this assignment, so the kind change does not reload
            // and the session is read once, below.
            _choosingFirstKind = true;
            SelectedKind = Kinds[0];
            _choosingFirstKind = false;
        }

        await Refresh(null);
        // The handler is added only on the first load. It is a weak subscription, so the phone
        // link does not keep this view model alive.
        if (_listening)
            return;
        _listening = true;
        WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(_phone, "CallsChanged", async (_, _) =>
        {
            try { await Refresh(null); }
            catch (Exception e) { Serilog.Log.Warning(e, "Calls were not reloaded"); }
        });
    }

    [RelayCommand]
    private async Task Refresh(object? parameter)
    {
        var from = (From ?? _clock.Now).Date;
        // The upper bound is exclusive, so one day is added to include the whole last day: To = 10
        // March reads calls before 11 March 00:00. An empty From or To falls back to today.
        var to = (To ?? _clock.Now).Date.AddDays(1);
        // With no kind chosen, incoming calls are listed.
        var found = await _calls.ListAsync(from, to, SelectedKind?.Value ?? CallKind.Incoming, Search);
        // The selection is remembered by call id before the rows are synced, so it survives a
        // refresh; if that call is no longer listed, the selection becomes null.
        int? keep = Selected?.Call.Id;

        Rows.Sync(found.Select(Row), r => r.Call.Id);
        Selected = Rows.FirstOrDefault(r => r.Call.Id == keep);
        var handled = Rows.Count(r => r.CanHandle);

        Summary = (Rows.Count == 0 ? "Звонков нет." : $"Звонков: {Rows.Count}.") +
            (handled > 0 ? $" Не перезвонили: {handled}." : "") +
            (Rows.Count >= 1000 ? " Показаны последние 1000 — сузьте период или поиск." : "");
        NotCalledBack = handled;
        SummaryCount = Rows.Count == 0 ? "" : Rows.Count.ToString();
        SummaryWord = (Rows.Count == 0 ? "Звонков нет" : RuWords.Plural(Rows.Count, " звонок", " звонка", " звонков")) + PeriodWords(From, To);
        SummaryMissedLead = handled > 0 ? ", не перезвонили: " : "";
        SummaryMissed = handled > 0 ? handled.ToString() : "";
        SummaryNote = Rows.Count >= 1000 ? ". Показаны последние 1000 — сузьте период или поиск" : "";
    }

    /// <summary>A table row for a call of the journal, under the heading of its day.</summary>
    private CallRow Row(CallListItem item)
    {
        var call = item.Call;
        // The number becomes the subtitle only when a client name is shown, so it is never shown
        // twice.
        var who = item.ClientName ?? call.Number;
        var kind = CallRow.KindOf(call);
        return new CallRow(call, item.ClientId, who, call.StartedAt.ToString("dd.MM.yy HH:mm", Ru), kind,
            call.Missed, call.HandledAt is not null,
            CallRow.DurationOf(call),
            item.Handler ?? "")
        {
            Day = DayOf(call.StartedAt.Date),
            Title = who,
            Subtitle = item.ClientName is null ? "" : call.Number,
            KindText = kind,
        };
    }

    private string PeriodWords(DateTime? from, DateTime? to) =>
        Infrastructure.PeriodWords.Of(from, to, _clock.Now.Date, false);

    /// <summary>The day a call falls on. The clock is read here, not cached in the view model: what
    /// counts as today is a fact about this moment, not about which session this is.</summary>
    private CallDay DayOf(DateTime date)
    {
        // A cached heading is reused only while its title still matches. After midnight, "Сегодня"
        // becomes "Вчера" and the heading is rebuilt.
        if (_days.TryGetValue(date, out var day) && day.Title == DayTitle(date))
            return day;

        var weekday = date.ToString("dddd", Ru);
        // Today and yesterday are titled by name, so their subtitle adds the weekday. Older days
        // are already titled by weekday, so their subtitle is only the date.
        return _days[date] = new(date, DayTitle(date),
            date >= _clock.Now.Date.AddDays(-1) ? weekday + ", " + date.ToString("d MMMM", Ru) : date.ToString("d MMMM", Ru));
    }

    /// <summary>What a day is called in the one place it becomes a heading. Today and yesterday are
    /// named, not dated: the two days an operator calls back from have to be readable at a glance.</summary>
    private string DayTitle(DateTime date)
    {
        var today = _clock.Now.Date;

        if (date == today) return "Сегодня";
        if (date == today.AddDays(-1)) return "Вчера";

        var weekday = date.ToString("dddd", Ru);
        // Russian weekday names are lower case, so the first letter is raised for the heading.
        return char.ToUpper(weekday[0]) + weekday[1..];
    }

    /// <summary>
    /// Dials the selected row — or the one a button belongs to, which is the same thing almost
    /// always: only a click draws the popup, and a click selects the row it landed in.
    /// </summary>
    [RelayCommand]
    private void Dial(CallRow? row)
    {
        if ((row ?? Selected) is { CanDial: true } call)
            _phone.Call(call.Call.Number, call.ClientId is null ? null : call.Who, Application.Current.MainWindow);
    }

    [RelayCommand]
    private void OpenClient(CallRow? row)
    {
        if ((row ?? Selected) is not { } call)
            return;

        // A known client is opened; an unknown number that can be dialled starts a new client;
        // otherwise nothing happens.
        if (call.ClientId is int id)
            CallActions.OpenClient(id);
        else if (call.CanDial)
            CallActions.NewClient(call.Call.Number);
    }

    [RelayCommand]
    private async Task Handled(CallRow? row)
    {
        var call = row ?? Selected;
        if (call is not { CanHandle: true })
            return;
        // The list is re-read so the row and the count of calls not called back reflect the
        // change.
        await _calls.HandleMissedAsync(call.Call.Id);
        await Refresh(null);
    }
}
