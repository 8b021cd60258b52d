using System.Diagnostics;
using System.IO;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Reports as tables: a list on the left to pick the report, its parameters above, the result
/// below. A table can be saved to Excel.
/// </summary>
public partial class ReportsPageViewModel : ObservableObject, ILoadable
{
    private readonly ReportService _reports;
    private readonly OrderServices _orders;
    private readonly IClock _clock;

    // What the mechanic asked for, kept while the app is open: the report he was reading, taken the
    // same way it was — a range as a range, a daily report as a day. New reports start on their own.
    private static string? _rememberedReport;
    private static (DateTime, DateTime)? _remembered;
    private static DateTime? _rememberedDate;

    // Where the last export was saved, so the next one asks in the same folder.
    private static string? _exportFolder;

    // Whether the list of reports was left folded — also kept while the app is open, so he does not
    // fold it again each time.
    private static bool _listFolded;

    /// <summary>Opens with the remembered fold state and the default day count.</summary>
    public ReportsPageViewModel(ReportService reports, OrderServices orders, IClock clock)
    {
        _reports = reports;
        _orders = orders;
        _clock = clock;
        IsListFolded = _listFolded;
        DaysText = "90";
        _settle = new Debouncer(TimeSpan.FromMilliseconds(400));
    }

    /// <summary>The reports offered, in the order shown.</summary>
    public IReadOnlyList<ReportDefinition> Reports => _reports.Catalog;

    // Which report is selected; a property so the page can show the right parameters.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRange), nameof(IsDate), nameof(HasOptions), nameof(NeedsDays), nameof(WidthsKey))]
    public partial ReportDefinition? SelectedReport { get; set; }

    [RelayCommand]
    private void ToggleList() => IsListFolded = !IsListFolded;

    /// <summary>
    /// The key its columns are remembered under — "how the table looks", and the choice counts as
    /// part of its look.
    /// </summary>
    public string WidthsKey => $"report.{SelectedReport?.Title}.{Math.Max(0, Option)}";

    // Either "from … to …" or "on …": the page picks which to show by these.
    public bool IsRange => SelectedReport?.Period == ReportPeriodKind.Range;
    public bool IsDate => SelectedReport?.Period == ReportPeriodKind.Date;

    /// <summary>Whether the selected report offers a choice — whose work, what status — hidden when not.</summary>
    public bool HasOptions => SelectedReport?.HasOptions == true;

    /// <summary>Whether "did not sell" has days to ask about.</summary>
    public bool NeedsDays => SelectedReport?.NeedsDays == true;

    /// <summary>The start of the period.</summary>
    [ObservableProperty]
    public partial DateTime? From { get; set; }

    /// <summary>The end of the period.</summary>
    [ObservableProperty]
    public partial DateTime? To { get; set; }

    /// <summary>The day a daily report is about.</summary>
    [ObservableProperty]
    public partial DateTime? AtDate { get; set; }

    /// <summary>
    /// The option's index into the report's choices. A negative value is put back to 0; it is
    /// clamped to a non-negative number before it reaches the report.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WidthsKey))]
    public partial int Option { get; set; }

    /// <summary>"Did not sell in the last …" — days.</summary>
    [ObservableProperty]
    public partial string? DaysText { get; set; }

    /// <summary>What the report shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Notes), nameof(CanOpenOrders), nameof(CaptionLead), nameof(CaptionRest))]
    public partial ReportTable? Table { get; set; }

    /// <summary>The row under the cursor — what Enter opens.</summary>
    [ObservableProperty]
    public partial ReportRow? SelectedRow { get; set; }

    /// <summary>Why there is no table, that it is being built, or how many rows it has.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CaptionRest))]
    public partial string? Status { get; set; }

    /// <summary>The period (or day) behind the table.</summary>
    public string? CaptionLead => Table?.Subtitle;

    /// <summary>The status — with a table, lowercased and joined after the subtitle.</summary>
    public string? CaptionRest
    {
        get
        {
            if (Table != null)
            {
                // Example: "Нет данных." becomes ", нет данных", shown after the subtitle.
                return string.IsNullOrEmpty(Status)
                    ? null
                    : ", " + char.ToLower(Status[0]) + Status[1..].TrimEnd('.');
            }

            return Status;
        }
    }

    /// <summary>Rows are being fetched.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>Footers joined for the text box above the table; null — none.</summary>
    public string? Notes => Table?.Notes is { Count: > 0 } notes ? string.Join("\n", notes) : null;

    /// <summary>Opening an order is offered only from a report that is about orders.</summary>
    public bool CanOpenOrders => Table?.HasOrders == true;

    /// <summary>Today — for the pickers' initial position.</summary>
    private DateTime Today => _clock.Now.Date;

    public async Task LoadAsync()
    {
        // The setters below would each start a build. The flag holds them off so that exactly one
        // build runs at the end.
        _loading = true;

        // The period he was reading, or the current month; the day he was reading, or today.
        var remembered = _remembered;
        // The month's first day plus a month minus a day is its last day, so months of 28 to 31
        // days all end correctly.
        var (from, to) = remembered ?? (RuDates.MonthStart(Today), RuDates.MonthStart(Today).AddMonths(1).AddDays(-1));
        From = from;
        To = to;
        AtDate = _rememberedDate ?? Today;

        // Falls back to the first report, so the catalog must hold at least one; an empty one
        // throws here.
        SelectedReport = Reports.FirstOrDefault(r => r.Title == _rememberedReport) ?? Reports[0];

        _loading = false;
        await BuildAsync();
    }

    /// <summary>
    /// <paramref name="source"/> is where the command came from: "auto" does nothing when the
    /// table on screen was already built for the same parameters.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task Build(string? source)
    {
        // Only "auto" is skipped for unchanged parameters; any other source always rebuilds.
        if (source == "auto" && _builtFor == BuildKey())
            return Task.CompletedTask;
        return BuildAsync();
    }

    // What the table on screen is for — parameters included.
    private string? BuildKey() => $"{SelectedReport?.Title}|{From:d}|{To:d}|{AtDate:d}|{Option}|{DaysText}";

    /// <summary>
    /// The latest build — a stale result must not overwrite a newer one.
    /// </summary>
    private int _build;
    private string? _builtFor;

    /// <summary>While the page opens: changes made while loading do not rebuild on their own.</summary>
    private bool _loading;

    /// <summary>The option is being reset by code — not a reason to rebuild.</summary>
    private bool _resettingOption;

    /// <summary>Delays a rebuild while the date or the day count is still being typed.</summary>
    private readonly Debouncer _settle;

    private async Task BuildAsync()
    {
        var report = SelectedReport;
        if (report is null) return;
        // Each build takes a new number. After the await, a result is used only if its number is
        // still the latest, so a slow earlier build cannot overwrite a newer one.
        var build = ++_build;
        // The key is recorded before the checks below, so an "auto" request with the same
        // parameters is skipped even when this build stopped at a "not ready" message.
        _builtFor = BuildKey();

        // From and To must be set even for a daily report, because From is still passed to it.
        if (From is not DateTime f || To is not DateTime t ||
            (report.Period == ReportPeriodKind.Date && AtDate is not DateTime))
        {
            NotReady(report.Period == ReportPeriodKind.Date ? "Укажите дату." : "Укажите период.");
            return;
        }

        var from = f.Date;
        // For a daily report both ends come from different pickers: from is From, to is the chosen
        // day.
        var to = (report.Period == ReportPeriodKind.Date ? AtDate!.Value : t).Date;
        if (report.Period == ReportPeriodKind.Range && to < from)
        {
            NotReady("Конец периода раньше начала.");
            return;
        }

        // 90 stays in place when the report does not need days; TryParse only runs when it does.
        var days = 90;
        if (report.NeedsDays && (!int.TryParse(DaysText?.Trim(), out days) || days is < 1 or > 3650))
        {
            NotReady("Не продавалось дней: введите число от 1 до 3650, например 90.");
            return;
        }

        // The parameters are remembered once they pass the checks, before the build, so they are
        // kept even if the build fails.
        if (report.Period == ReportPeriodKind.Date)
            _rememberedDate = to;
        else
            _remembered = (from, to);
        _rememberedReport = report.Title;
        IsBusy = true;
        Status = "Считаю…";
        try
        {
            // A negative option that has not been reset yet is sent as 0.
            var table = await report.Build(new ReportParameters(from, to, Math.Max(0, Option), days));
            // The result is also dropped if the report was switched while it was being built, even
            // with no newer build started.
            if (build != _build || SelectedReport != report) return;       // superseded

            Table = Rows.Keep(Table, table);
            Status = !table.IsEmpty ? $"Строк: {table.Count}" :
                report.Period == ReportPeriodKind.Range ? "Нет данных за этот период." : "Нет данных.";
        }
        catch (ServiceException ex)
        {
            // A failure of a superseded build is ignored, so it does not wipe the newer build's
            // table.
            if (build == _build) NotReady(ex.Message);
        }
        finally
        {
            // Only the latest build clears the flag. An older one finishing later must not hide
            // the newer build's busy state.
            if (build == _build) IsBusy = false;
        }
    }

    private void NotReady(string message)
    {
        Table = null;
        Status = message;
    }

    [RelayCommand]
    private void Export()
    {
        if (Table is not ReportTable table)
        {
            Dialogs.Warning("Отчёт ещё не готов — проверьте период и параметры вверху.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Выгрузить отчёт в Excel",
            Filter = "Книга Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            FileName = FileName(table),
            InitialDirectory = _exportFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns null or false when the dialog is cancelled or closed.
        if (dialog.ShowDialog() != true) return;

        try
        {
            XlsxWriter.Save(table, dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Warning("Не удалось сохранить файл:\n" + ex.Message + "\n\nЕсли он открыт в Excel — закройте его и попробуйте ещё раз.");
            return;
        }

        // The folder is remembered only after a successful save.
        _exportFolder = Path.GetDirectoryName(dialog.FileName);
        if (!Dialogs.Confirm("Отчёт сохранён:\n" + dialog.FileName + "\n\nОткрыть его?", false)) return;

        try
        {
            // UseShellExecute is needed to open the file with its associated program rather than
            // run it as an executable.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {File}", dialog.FileName);
            Dialogs.Warning("Файл сохранён, но открыть его не удалось — нет программы для файлов Excel (.xlsx).");
        }
    }

    // The report's title and period, with characters a file name cannot hold replaced by spaces.
    private static string FileName(ReportTable table)
    {
        // Drops the "За " prefix and joins spaced dashes into a bare en dash. Subtitle must not be
        // null.
        var name = table.Title + " " + table.Subtitle.Replace("За ", "").Replace(" — ", "–").Replace(" – ", "–");
        var invalid = Path.GetInvalidFileNameChars();
        // Trim removes spaces left where a leading or trailing character was replaced.
        return new string(name.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim() + ".xlsx";
    }

    // Changing the report resets the option and clears the result, then builds the new one.
    partial void OnSelectedReportChanged(ReportDefinition? value)
    {
        // The flag stops the reset from starting a build of its own; the single build comes at the
        // end.
        _resettingOption = true;
        Option = 0;
        _resettingOption = false;
        // Cleared so the previous report's table is not shown as this one's while it builds.
        Table = null;
        Status = null;
        // Started without being awaited, because this handler cannot wait for it.
        if (!_loading && value is not null) BuildAsync();
    }

    /// <summary>Whether the list of reports is folded.</summary>
    [ObservableProperty]
    public partial bool IsListFolded { get; set; }
    partial void OnIsListFoldedChanged(bool value) => _listFolded = value;

    // A new day for a daily report rebuilds once the picker settles.
    partial void OnAtDateChanged(DateTime? value)
    {
        // Only daily reports use AtDate. The 400 ms debounce lets typing or scrolling the picker
        // settle before one build.
        if (!_loading && IsDate) _settle.Run(BuildAsync);
    }

    // Changing the option rebuilds right away. A negative value is put back to 0 once the
    // dispatcher gets to it, without a rebuild.
    partial void OnOptionChanged(int value)
    {
        if (value < 0)
        {
            // The reset is queued instead of done here, so it runs after the current change
            // completes. Without options, the negative value stays and is clamped when the report
            // is built.
            if (HasOptions)
                System.Windows.Application.Current?
                    .Dispatcher.BeginInvoke(() => { _resettingOption = true; if (Option < 0) Option = 0; _resettingOption = false; });
        }
        else if (!_loading && !_resettingOption && SelectedReport != null)
            BuildAsync();
    }

    // A new day count for "did not sell" rebuilds once typing settles.
    partial void OnDaysTextChanged(string? value)
    {
        if (!_loading && NeedsDays) _settle.Run(BuildAsync);
    }

    /// <summary>
    /// Opens the order of the row under the cursor. A row without an order has none to open.
    /// </summary>
    [RelayCommand]
    private async Task OpenOrder()
    {
        if (SelectedRow?.WorkOrderId is not int id)
        {
            // The hint is shown only for reports about orders; elsewhere pressing Enter does
            // nothing.
            if (CanOpenOrders)
                Dialogs.Warning("Выберите строку с нарядом.");
            return;
        }

        await OrderPages.OpenAsync(_orders, id);
    }
}
