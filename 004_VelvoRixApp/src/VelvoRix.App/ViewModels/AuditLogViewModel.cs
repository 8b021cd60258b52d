/*
 * Loads audit rows into Rows for a date period, a text search and three action-type checkboxes.
 * Every filter change reruns Refresh: period and checkbox changes run it at once, while search
 * text waits for a 350 ms typing pause. LoadAsync and the Refresh command run the same query.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Журнал аудита — просмотр и поиск (только чтение).</summary>
public partial class AuditLogViewModel : ObservableObject, ILoadable
{
    private readonly AuditService _audit;

    public AuditLogViewModel(AuditService audit)
    {
        _audit = audit;
        // The backing fields are set directly, so the change handlers don't fire and no query runs
        // during construction. The default period is the last seven days up to today.
        _from = DateTime.Today.AddDays(-7);
        _to = DateTime.Today;
        _rows = [];
    }

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private List<AuditRow> _rows;

    /// <summary>
    /// Lets the synchronous change handlers start the async Refresh.
    /// </summary>
    private async void Reload()
    {
        await Refresh();
    }

    private readonly Debouncer _typing = new(TimeSpan.FromMilliseconds(350));
    [ObservableProperty] private string _search;

    /// <summary>Поиск, фильтры и период — одна выборка и одна таблица.</summary>
    partial void OnFromChanged(DateTime? value) => Reload();
    partial void OnToChanged(DateTime? value) => Reload();
    partial void OnSearchChanged(string value) => _typing.Run(Refresh);
    [ObservableProperty] private bool _onlyCreated;
    partial void OnOnlyCreatedChanged(bool value) => Reload();
    [ObservableProperty] private bool _onlyUpdated;
    partial void OnOnlyUpdatedChanged(bool value) => Reload();
    [ObservableProperty] private bool _onlyDeleted;
    partial void OnOnlyDeletedChanged(bool value) => Reload();

    public Task LoadAsync() => Refresh();

    [RelayCommand]
    private async Task Refresh()
    {
        DateTime f = (From ?? DateTime.Today.AddDays(-7)).Date;
        // The end moves to the last tick of the chosen day, so To = day D covers all of D up to
        // 23:59:59.9999999. A cleared From or To falls back to the constructor defaults.
        DateTime t = (To ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
        List<AuditAction> selected = [];
        if (OnlyCreated)
        {
            selected.Add(AuditAction.Create);
        }
        if (OnlyUpdated)
        {
            selected.Add(AuditAction.Update);
        }
        if (OnlyDeleted)
        {
            selected.Add(AuditAction.Delete);
        }
        // With no checkbox set, an empty action list is passed. Results are capped at 5000 rows.
        Rows = await _audit.QueryAsync(f, t, Search, selected, 5000);
    }
}
