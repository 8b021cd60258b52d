/*
 * Builds a monthly shift grid with one row of day cells per employee and a header per day.
 * LoadAsync fetches the month's shifts and working hours and rebuilds every row, then CountDays
 * derives the headers and summary text. Changing Month through the month commands starts a fresh
 * load. Toggle, Move, SortByPosition and Fill write through ShiftService, then either patch the
 * grid in place or reload it. _dates, _serviceOff and each row's Cells share one index per day, so
 * they must be rebuilt together.
 */
using System.Globalization;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Рабочие дни мастеров.</summary>
public partial class ShiftsPageViewModel : ObservableObject, ILoadable
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    private readonly ShiftService _shifts;
    private readonly WorkingHoursService _hours;
    private readonly Data.IClock _clock;
    private readonly ShiftSchedulePrintService _print;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonthText), nameof(IsLocked), nameof(CanEdit), nameof(IsCurrentMonth))]
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// A month is locked when its first day is earlier than EditableFrom.
    /// </summary>
    public bool IsLocked => Month < _shifts.EditableFrom;

    public bool CanEdit => !IsLocked;

    /// <summary>
    /// MonthNames is zero-based, so March (Month 3) reads index 2.
    /// </summary>
    public string MonthText => $"{Russian.TextInfo.ToTitleCase(Russian.DateTimeFormat.MonthNames[Month.Month - 1])} {Month.Year}";

    [ObservableProperty]
    private List<ShiftDayHeader> _days = [];

    [ObservableProperty]
    private string _summaryCount = "";

    [ObservableProperty]
    private string _summaryWord = "";

    [ObservableProperty]
    private string _summaryTodayLead = "";

    [ObservableProperty]
    private string _summaryToday = "";

    public bool IsCurrentMonth => Month == new DateTime(_clock.Now.Year, _clock.Now.Month, 1);

    [ObservableProperty]
    private List<ShiftRow> _rows = [];

    [ObservableProperty]
    private ShiftRow? _selectedRow;

    public ShiftsPageViewModel(ShiftService shifts, WorkingHoursService workingHours, Data.IClock clock, ShiftSchedulePrintService print)
    {
        _shifts = shifts;
        _hours = workingHours;
        _clock = clock;
        _print = print;
    }

    /// <summary>Даты текущего месяца и дни с «выключенным» графиком.</summary>
    private List<DateTime> _dates = [];

    private List<bool> _serviceOff = [];

    /// <summary>Расписание продлевается один раз — при показе.</summary>
    private bool _extended;

    /// <summary>Перезагружает таблицу за месяц, оставаясь на том же сотруднике.</summary>
    public async Task LoadAsync()
    {
        // The selected employee's id is kept so that the same person stays selected once the rows
        // are rebuilt.
        var keep = SelectedRow?.Employee.Id;

        // The extension runs at most once per instance, and only when the shown month is editable.
        // The flag is set before the call, so a failed extension is only logged and is not
        // retried.
        if (!_extended && CanEdit)
        {
            _extended = true;
            try { await _shifts.ExtendAheadAsync(); } catch (Exception exception) { Serilog.Log.Warning(exception, "The schedule was not extended"); }
        }

        var shown = Month;
        var month = await _shifts.MonthAsync(shown);
        var hours = await _hours.GetAsync();
        // Month may change during the awaits, for example after quick clicks. The stale result is
        // then dropped, and the load started by that newer change fills the grid.
        if (shown != Month)
        {
            return;
        }

        var today = _clock.Now.Date;
        // One date per day starting from the 1st, so February 2024 yields 29 dates.
        var dates = Enumerable.Range(0, DateTime.DaysInMonth(Month.Year, Month.Month)).Select(d => Month.AddDays(d)).ToList();
        _dates = dates;
        _serviceOff = dates.Select(d => !hours.For(d).IsWorking).ToList();

        // A cell is working when the (employee, date) pair is in month.Shifts.
        Rows = [.. month.Employees.Select(e => new ShiftRow(e, [.. dates.Select(d => new ShiftCell(e.Id, d,
            month.Shifts.Contains((e.Id, d)), !hours.For(d).IsWorking, d == today, d < today)).ToList()]))];

        CountDays();
        SelectedRow = Rows.FirstOrDefault(r => r.Employee.Id == keep) ?? Rows.FirstOrDefault();
    }

    private void CountDays()
    {
        var today = _clock.Now.Date;
        Days =
        [
            .. _dates.Select(
                (d, i) =>
                {
                    // i indexes both _dates and each row's Cells, because both were built from the
                    // same date list.
                    var working = Rows.Count(r => r.Cells[i].IsWorking);
                    return new ShiftDayHeader(
                        d.Day.ToString(),
                        Russian.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek),
                        _serviceOff[i],
                        d == today,
                        d.DayOfWeek == DayOfWeek.Monday && d.Day > 1,
                        d < today,
                        working == 0 && _serviceOff[i] ? "" : working.ToString());
                }
            ),
        ];

        SummaryCount = Rows.Count.ToString();
        SummaryWord = RuWords.Plural(Rows.Count, " сотрудник", " сотрудника", " сотрудников");
        // This is -1 when today lies outside the shown month, which blanks both today fields.
        var todayIndex = _dates.IndexOf(today);
        SummaryTodayLead = todayIndex < 0 ? "" : ", сегодня в смене ";
        SummaryToday = todayIndex < 0 ? "" : Rows.Count(r => r.Cells[todayIndex].IsWorking).ToString();
    }

    partial void OnMonthChanged(DateTime value) => Reload();

    /// <summary>
    /// The property-changed hook cannot await, so the load is started here without waiting for it.
    /// </summary>
    private async void Reload() => await LoadAsync();

    [RelayCommand]
    private Task Print() => Views.PrintPreviewWindow.ShowAsync(() => _print.CreateAsync(Month));

    [RelayCommand]
    private void PreviousMonth() => Month = Month.AddMonths(-1);

    [RelayCommand]
    private void NextMonth() => Month = Month.AddMonths(1);

    [RelayCommand]
    private void ThisMonth() => Month = new DateTime(_clock.Now.Year, _clock.Now.Month, 1);

    [RelayCommand]
    private async Task Toggle(ShiftCell cell)
    {
        if (IsLocked)
        {
            return;
        }

        // The cell is updated only after SetAsync succeeds. Cancellation from Permit.RunAsync
        // leaves the cell unchanged.
        var works = !cell.IsWorking;
        try
        {
            await Permit.RunAsync(() => _shifts.SetAsync(cell.EmployeeId, cell.Date, works));
        }
        catch (OperationCanceledException)
        {
            return;
        }

        cell.IsWorking = works;
        var row = Rows.FirstOrDefault(r => r.Employee.Id == cell.EmployeeId);
        // Patching the row and recounting avoids reloading the whole month.
        row?.Refresh();
        CountDays();
        SelectedRow = row;
    }

    [RelayCommand]
    private Task MoveUp() => Move(-1);

    [RelayCommand]
    private Task MoveDown() => Move(1);

    private async Task Move(int by)
    {
        var row = SelectedRow;
        if (row is null)
        {
            Dialogs.Warning("Выберите сотрудника (щелчок по строке).");
            return;
        }

        var rows = Rows.ToList();
        var at = rows.IndexOf(row);
        // Moves past either end are ignored, for example at = 0 with by = -1.
        if (at + by < 0 || at + by >= rows.Count)
        {
            return;
        }

        (rows[at], rows[at + by]) = (rows[at + by], rows[at]);
        // The order is saved before Rows is replaced, so a failing save leaves the grid as it was.
        await _shifts.SaveOrderAsync(rows.Select(r => r.Employee.Id));
        Rows = rows;
        SelectedRow = row;
    }

    [RelayCommand]
    private async Task SortByPosition()
    {
        await _shifts.ResetOrderAsync();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Fill()
    {
        var row = SelectedRow;
        if (row is null)
        {
            Dialogs.Warning("Выберите сотрудника (щелчок по строке).");
            return;
        }

        // The dialog spans the shown month from the 1st to its last day, and the grid reloads only
        // when the dialog returns true.
        if (Views.EditDialog.Open(new ShiftFillViewModel(_shifts, row.Employee, Month, Month.AddMonths(1).AddDays(-1))))
        {
            await LoadAsync();
        }
    }
}
