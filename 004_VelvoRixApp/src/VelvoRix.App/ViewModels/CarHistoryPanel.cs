/*
 * Builds the display state for a car's service-history panel: maintenance items that are due,
 * short summaries of items that are fine or were never done here, and the recent recommendation
 * groups with their open counts. A delegate supplied by the caller provides the current request.
 * RefreshNowAsync loads the history from CarHistoryService, drops the result if the request
 * changed while loading, and otherwise rebuilds every collection and property. Refresh debounces
 * that reload by 350 ms. The take, mark, undo and done-elsewhere actions each write through a
 * delegate or the service and then reload.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace VelvoRix.App.ViewModels;

public sealed partial class CarHistoryPanel : ObservableObject
{
    private readonly CarHistoryService _history;
    private readonly Func<CarHistoryRequest?> _request;
    private readonly Func<HistoryMaintenanceItem, Task> _addItem;
    private readonly Func<HistoryRecommendationItem, Task> _take;
    /// <summary>
    /// Set at the start of every reload, before loading succeeds or fails, so MarkElsewhere acts on
    /// the most recently requested car.
    /// </summary>
    private CarHistoryRequest? _last;
    private readonly Action<RecommendationRow>? _untake;
    /// <summary>
    /// Every maintenance row from the last successful load, handed to the done-elsewhere editor.
    /// </summary>
    private List<MaintenanceRow> _all = [];
    /// <summary>
    /// Car whose tab was last chosen automatically, so reloading the same car keeps the user's tab.
    /// </summary>
    private int? _tabForCar;
    private readonly Debouncer _refresh = new(TimeSpan.FromMilliseconds(350));

    public ObservableCollection<HistoryMaintenanceItem> Due { get; } = [];
    public ObservableCollection<HistoryRecommendationGroup> RecommendationGroups { get; } = [];

    [ObservableProperty] public partial bool HasHistory { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Notice))] public partial string Header { get; set; } = "";
    [ObservableProperty] public partial string? LastVisit { get; set; }
    [ObservableProperty] public partial string? MileageNote { get; set; }
    [ObservableProperty] public partial string? OkSummary { get; set; }
    [ObservableProperty] public partial string? NoDataSummary { get; set; }
    [ObservableProperty] public partial bool CanMarkElsewhere { get; set; }
    [ObservableProperty] public partial string? OldRecommendations { get; set; }
    public bool HasRecommendations => RecommendationGroups.Count > 0;
    [ObservableProperty] public partial int SelectedTab { get; set; }
    [ObservableProperty] public partial int DueCount { get; set; }
    [ObservableProperty] public partial MaintenanceDue DueTone { get; set; }
    [ObservableProperty] public partial int OpenCount { get; set; }
    public bool HasDueCount => DueCount > 0;
    public bool HasOpenCount => OpenCount > 0;
    /// <summary>
    /// AttentionCount, HasAttention and Notice are computed from DueCount and OpenCount, so both
    /// change hooks raise them here; Notice is also raised when Header changes, through its
    /// attribute.
    /// </summary>
    private void NotifyAttention()
    {
        OnPropertyChanged(nameof(AttentionCount));
        OnPropertyChanged(nameof(HasAttention));
        OnPropertyChanged(nameof(Notice));
    }

    public int AttentionCount => DueCount + OpenCount;
    public bool HasAttention => AttentionCount > 0;
    public string Notice => UiRules.CarHistoryNotice(DueCount, OpenCount, Header);

    public event Action? WindowCloseRequested;

    public CarHistoryPanel(CarHistoryService history, Func<CarHistoryRequest?> request,
        Func<HistoryMaintenanceItem, Task> addItem, Func<HistoryRecommendationItem, Task> take,
        Action<RecommendationRow>? untake = null)
    {
        _history = history;
        _request = request;
        _addItem = addItem;
        _take = take;
        _untake = untake;
    }

    /// <summary>
    /// For example, order 512 gives "512|" followed by RecommendationLines.Key of the text; the
    /// keys in CarHistoryRequest.Taken must have this form, or TakenHere finds no match.
    /// </summary>
    public static string TakenKey(int orderId, string text) => $"{orderId}|{RecommendationLines.Key(text)}";
    public void CloseWindow() => WindowCloseRequested?.Invoke();

    public void Refresh() => _refresh.Run(RefreshNowAsync);

    public async Task RefreshNowAsync()
    {
        CarHistoryRequest? request = _request();
        _last = request;
        if (request is null)
        {
            HasHistory = false;
            return;
        }

        CarHistory history;
        try
        {
            // An OrderId of 0 is passed as null, meaning there is no current order.
            history = await _history.ForCarAsync(request.CarId, request.OrderId == 0 ? null : request.OrderId, request.Mileage, request.Works);
        }
        catch (Exception e)
        {
            Log.Warning(e, "The history of the car {CarId} was not counted", request.CarId);
            HasHistory = false;
            return;
        }

        // The request is read again after the await; if the car, order, mileage, works or taken
        // keys changed during loading, this result is dropped.
        if (!Same(_request(), request)) return;

        _all = [.. history.Maintenance];
        HasHistory = history.Maintenance.Count > 0 || history.Visits > 0 || history.Recommendations.Count > 0;
        // For example, 5 visits gives "5 визитов · с " followed by the month and year of the first
        // visit.
        Header = history.Visits == 0 ? "у нас ещё не была"
            : $"{Visits(history.Visits)} · с {history.FirstVisit:MM.yyyy}";
        CarVisit? last = history.LastVisit;
        // At most three works are listed, with an ellipsis when there are more.
        LastVisit = last is null ? null
            : $"Последний раз — {last.Date:dd.MM.yyyy}"
            + (last.Mileage is { } m ? " на " + MaintenanceSchedule.Km(m) : "")
            + (last.Works.Count > 0 ? ": " + string.Join(", ", last.Works.Take(3))
               + (last.Works.Count > 3 ? "…" : "") : "");
        MileageNote = history.MileageEstimated && history.Mileage is { } asked
            ? "Пробег не вписан — считаю от примерно " + MaintenanceSchedule.Km(asked)
              + " (по прошлым визитам)." : null;

        Due.Clear();
        // Only rows whose MaintenanceDue comes before Ok in the enum count as due, and they are
        // shown in enum order.
        foreach (MaintenanceRow row in history.Maintenance.Where(m => m.Due < MaintenanceDue.Ok).OrderBy(m => m.Due))
            Due.Add(new HistoryMaintenanceItem(row, item => _addItem(item), request.CanEdit));
        List<MaintenanceRow> ok = [.. history.Maintenance.Where(m => m.Due == MaintenanceDue.Ok)];
        OkSummary = ok.Count == 0 ? null
            : $"В норме ({ok.Count}): " + string.Join(", ", ok.Take(4).Select(m => m.Item.Name.ToLowerInvariant()))
            + (ok.Count > 4 ? "…" : "");
        List<MaintenanceRow> never = [.. history.Maintenance.Where(m => m.Due == MaintenanceDue.Unknown)];
        NoDataSummary = never.Count == 0 ? null
            : $"У нас не делали ({never.Count}): " + string.Join(", ", never.Take(4).Select(m => m.Item.Name.ToLowerInvariant()))
            + (never.Count > 4 ? "…" : "");
        CanMarkElsewhere = request.CanEdit && history.Maintenance.Count > 0;
        // DueCount counts only Urgent and Overdue rows; DueTone is Urgent if any due row is
        // Urgent, and otherwise Overdue, even when DueCount is 0.
        DueCount = Due.Count(d => d.Due is MaintenanceDue.Urgent or MaintenanceDue.Overdue);
        DueTone = Due.Any(d => d.Due == MaintenanceDue.Urgent) ? MaintenanceDue.Urgent : MaintenanceDue.Overdue;

        RecommendationGroups.Clear();
        IReadOnlyCollection<string> taken = request.Taken ?? [];
        // An open recommendation whose key is in the request's taken set is shown as done in the
        // current order and is left out of the open count.
        bool TakenHere(RecommendationRow r) => r.IsOpen && taken.Contains(TakenKey(r.OrderId, r.Text));
        int open = 0;
        foreach (IReadOnlyList<RecommendationRow> order in history.RecentRecommendations(3))
        {
            string title = $"ЗН № {order[0].OrderId} от {order[0].OrderDate:dd.MM.yyyy}"
                + (order[0].OrderMileage is { } km ? " · на " + MaintenanceSchedule.Km(km) : "");
            RecommendationGroups.Add(new HistoryRecommendationGroup(title,
                order.Select(row => TakenHere(row)
                    ? new HistoryRecommendationItem(row with { State = RecommendationState.DoneHere, DoneOrderId = request.OrderId }, this, request.OrderId, request.CanEdit, true)
                    : new HistoryRecommendationItem(row, this, request.OrderId, request.CanEdit)).ToList()));
            open += order.Count(r => r.IsOpen && !TakenHere(r));
        }
        OpenCount = open;

        // Open recommendations in orders older than the three shown are only counted, not listed.
        int older = history.OlderOpen(3);
        OldRecommendations = older == 0 ? null : $"В более старых нарядах не сделано ещё: {older}.";
        OnPropertyChanged(nameof(HasRecommendations));
        // For a newly shown car, tab 1 is picked only when nothing is due but recommendations are
        // open.
        if (_tabForCar != request.CarId)
        {
            _tabForCar = request.CarId;
            SelectedTab = DueCount == 0 && OpenCount > 0 ? 1 : 0;
        }
    }
    /// <summary>
    /// Returns false if either request is null. Works are compared in order; taken keys are sorted
    /// before comparing, so their order does not matter and a null set equals an empty one.
    /// </summary>
    private static bool Same(CarHistoryRequest? a, CarHistoryRequest? b) =>
        a is not null && b is not null && a.CarId == b.CarId && a.OrderId == b.OrderId && a.Mileage == b.Mileage
        && a.Works.SequenceEqual(b.Works)
        && (a.Taken ?? []).OrderBy(k => k).SequenceEqual((b.Taken ?? []).OrderBy(k => k));

    /// <summary>
    /// Russian plural chosen from the last one and last two digits: 1 and 21 give "визит", 3 gives
    /// "визита", and 11, 13 and 25 give "визитов".
    /// </summary>
    private static string Visits(int count) => (count % 10, count % 100) switch
    {
        (1, 11) => $"{count} визитов",
        (1, _) => $"{count} визит",
        (2 or 3 or 4, not (12 or 13 or 14)) => $"{count} визита",
        _ => $"{count} визитов",
    };

    internal async Task TakeAsync(HistoryRecommendationItem item)
    {
        await _take(item);
        // The reload picks up the key that the take delegate added to the request's taken set.
        await RefreshNowAsync();
    }

    internal async Task MarkAsync(HistoryRecommendationItem item, RecommendationState state)
    {
        try
        {
            await _history.MarkRecommendationAsync(item.Row.OrderId, item.Row.Text, state);
        }
        catch (ServiceException e)
        {
            // A ServiceException is shown as a warning and the panel still reloads; other
            // exceptions propagate before the reload.
            Dialogs.Warning(e.Message);
        }
        await RefreshNowAsync();
    }

    internal async Task UndoAsync(HistoryRecommendationItem item)
    {
        // A pending item, taken but not yet saved, is undone through the optional callback; if
        // there is no callback, only the reload runs. A saved mark is removed through the service.
        if (item.Pending) _untake?.Invoke(item.Row);
        else await _history.UnmarkRecommendationAsync(item.Row.OrderId, item.Row.Text);
        await RefreshNowAsync();
    }

    [RelayCommand]
    private async Task MarkElsewhere()
    {
        // Does nothing without a request or maintenance rows, and reloads only if the dialog
        // reports a change.
        if (_last is null || _all.Count == 0) return;
        if (EditDialog.Open(new DoneElsewhereEditorViewModel(_history, _last.CarId, _all, _last.Mileage)))
            await RefreshNowAsync();
    }

    partial void OnDueCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasDueCount));
        NotifyAttention();
    }

    partial void OnOpenCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasOpenCount));
        NotifyAttention();
    }
}
