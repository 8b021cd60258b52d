using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.Views;

/// <summary>The period line: a chip with the period, a popup with the ready periods, the arrows and the date fields.</summary>
public partial class PeriodBar : UserControl
{
    /// <summary>
    /// Tells the command that the period settled, as opposed to Refresh, which passes null.
    /// </summary>
    public const string AutoRun = "auto";

    /// <summary>
    /// Binds two-way by default so the picked range flows back to the page.
    /// </summary>
    public static readonly DependencyProperty FromProperty =
        DependencyProperty.Register(nameof(From), typeof(DateTime?), typeof(PeriodBar),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPeriodChanged));

    public static readonly DependencyProperty ToProperty =
        DependencyProperty.Register(nameof(To), typeof(DateTime?), typeof(PeriodBar),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPeriodChanged));

    /// <summary>The page's load command — run with "auto" a moment after the period stops changing.</summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(PeriodBar));

    /// <summary>What the arrows slide; without it the first visible grid of the page slides.</summary>
    public static readonly DependencyProperty SlidesProperty =
        DependencyProperty.Register(nameof(Slides), typeof(UIElement), typeof(PeriodBar));

    /// <summary>Lets the page step the period itself; when it gives no step, the bar steps by the span's own unit.</summary>
    public static readonly DependencyProperty StepsProperty =
        DependencyProperty.Register(nameof(Steps), typeof(IPeriodSteps), typeof(PeriodBar));

    public static readonly DependencyProperty AllTimeProperty =
        DependencyProperty.Register(nameof(AllTime), typeof(bool), typeof(PeriodBar),
            new PropertyMetadata(false, (d, e) => ((PeriodBar)d).AllTimeButton.Visibility =
                e.NewValue is true ? Visibility.Visible : Visibility.Collapsed));

    /// <summary>Shows the all-time chip beside the period chip.</summary>
    public static readonly DependencyProperty AllTimeBesideProperty =
        DependencyProperty.Register(nameof(AllTimeBeside), typeof(bool), typeof(PeriodBar),
            new PropertyMetadata(false, (d, e) => ((PeriodBar)d).AllTimeChip.Visibility =
                e.NewValue is true ? Visibility.Visible : Visibility.Collapsed));

    public static readonly DependencyProperty YearProperty =
        DependencyProperty.Register(nameof(Year), typeof(bool), typeof(PeriodBar),
            new PropertyMetadata(false, (d, e) => ((PeriodBar)d).YearButton.Visibility =
                e.NewValue is true ? Visibility.Visible : Visibility.Collapsed));

    /// <summary>Set when the bar sits on a drawer card; restyles the date fields.</summary>
    public static readonly DependencyProperty IsOnCardProperty =
        DependencyProperty.Register(nameof(IsOnCard), typeof(bool), typeof(PeriodBar),
            new PropertyMetadata(false, (d, _) => ((PeriodBar)d).StyleFields()));

    /// <summary>The range chosen before "Всё время", put back by the all-time chip.</summary>
    private (DateTime? From, DateTime? To) _beforeAllTime;

    public UIElement? Slides { get => (UIElement?)GetValue(SlidesProperty); set => SetValue(SlidesProperty, value); }
    public bool Year { get => (bool)GetValue(YearProperty); set => SetValue(YearProperty, value); }
    public bool AllTime { get => (bool)GetValue(AllTimeProperty); set => SetValue(AllTimeProperty, value); }
    public bool AllTimeBeside { get => (bool)GetValue(AllTimeBesideProperty); set => SetValue(AllTimeBesideProperty, value); }
    public bool IsOnCard { get => (bool)GetValue(IsOnCardProperty); set => SetValue(IsOnCardProperty, value); }

    /// <summary>Clears the local style of the date fields.</summary>
    private void StyleFields()
    {
        // Clearing the local value lets the styles from resources apply again.
        FromPicker.ClearValue(FrameworkElement.StyleProperty);
        ToPicker.ClearValue(FrameworkElement.StyleProperty);
    }

    private void OnChip(object sender, RoutedEventArgs e) =>
        PeriodDrop.IsOpen = true;

    /// <summary>The popup stays open while a calendar is open — otherwise the first change of the second field dismisses it along with its own calendar.</summary>
    private void KeepOpenWithCalendars()
    {
        foreach (DatePicker picker in new[] { FromPicker, ToPicker })
        {
            // The popup is held open for as long as either calendar is open.
            picker.CalendarOpened += (_, _) => PeriodDrop.StaysOpen = true;
            picker.CalendarClosed += (_, _) => PeriodDrop.StaysOpen = false;
        }
    }

    public IPeriodSteps? Steps { get => (IPeriodSteps?)GetValue(StepsProperty); set => SetValue(StepsProperty, value); }

    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public PeriodBar()
    {
        InitializeComponent();
        StyleFields();
        KeepOpenWithCalendars();
        _settle.Tick += (_, _) => Run();
        // Marks the chips for values that never raised a change, such as the default null range.
        Loaded += (_, _) => Mark();
        // No run or retry fires after the bar leaves the page.
        Unloaded += (_, _) => _settle.Stop();
    }

    public DateTime? From { get => (DateTime?)GetValue(FromProperty); set => SetValue(FromProperty, value); }
    public DateTime? To { get => (DateTime?)GetValue(ToProperty); set => SetValue(ToProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    private static void OnPeriodChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (PeriodBar)d;
        // The marks and the caption follow every change. The settle timer runs only once the bar
        // is loaded, so values bound in before load never run the command.
        bar.Mark();
        if (bar.IsLoaded)
        {
            // Stopping before starting restarts the 250 ms wait. A burst of changes, such as both
            // ends set by one pick, runs the command once.
            bar._settle.Stop();
            bar._settle.Start();
        }
    }

    /// <summary>Runs the command with "auto" once the period has settled; if the command cannot run yet, it tries again on the next tick.</summary>
    private void Run()
    {
        // Stopped first so each settle runs at most once. It restarts only when the command
        // refuses, and then retries every 250 ms until it runs, the period changes again or the
        // bar unloads.
        _settle.Stop();
        if (Command is not { } command) return;
        if (command.CanExecute(AutoRun)) command.Execute(AutoRun);
        else _settle.Start();
    }

    /// <summary>Runs the command at once, without the "auto" marker.</summary>
    public void Refresh()
    {
        if (Command is { } command && command.CanExecute(null)) command.Execute(null);
    }

    private static DateTime Today => DateTime.Today;

    /// <summary>
    /// Counts back to Monday. Sunday is 0 in DayOfWeek, so it becomes 6: Sunday the 9th gives
    /// Monday the 3rd, and Monday gives itself.
    /// </summary>
    private static DateTime Monday(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    void Set(DateTime from, DateTime to) { From = from; To = to; }

    void Pick(DateTime from, DateTime to)
    {
        Set(from, to);
        PeriodDrop.IsOpen = false;
    }

    void OnToday(object s, RoutedEventArgs e) => Pick(Today, Today);
    void OnYesterday(object s, RoutedEventArgs e) => Pick(Today.AddDays(-1), Today.AddDays(-1));
    void OnWeek(object s, RoutedEventArgs e) => Pick(Monday(Today), Monday(Today).AddDays(6));
    void OnMonth(object s, RoutedEventArgs e) => Pick(new DateTime(Today.Year, Today.Month, 1),
        new DateTime(Today.Year, Today.Month, 1).AddMonths(1).AddDays(-1));
    void OnYear(object s, RoutedEventArgs e) => Pick(new DateTime(Today.Year, 1, 1),
        new DateTime(Today.Year, 12, 31));
    void OnAllTime(object s, RoutedEventArgs e)
    {
        From = null;
        To = null;
        PeriodDrop.IsOpen = false;
    }

    /// <summary>Toggles between "Всё время" and the range chosen before it.</summary>
    void OnAllTimeChip(object s, RoutedEventArgs e)
    {
        // Restoring fills any end missing from the saved range with today.
        if (From is null && To is null) Set(_beforeAllTime.From ?? Today, _beforeAllTime.To ?? Today);
        else { _beforeAllTime = (From, To); OnAllTime(s, e); }
    }

    /// <summary>One period at a time, by the current span's own unit — a month by a month, a year by a year, a range by its own length.</summary>
    void OnBack(object s, RoutedEventArgs e) { Step(-1); VelvoRix.App.Infrastructure.Motion.Slide(Slides ?? PageTable(), -1); }
    void OnForward(object s, RoutedEventArgs e) { Step(1); VelvoRix.App.Infrastructure.Motion.Slide(Slides ?? PageTable(), 1); }

    /// <summary>The first visible grid inside the nearest user control around the bar.</summary>
    private UIElement? PageTable()
    {
        DependencyObject? node = VisualTreeHelper.GetParent(this);
        while (node is not null and not UserControl) node = VisualTreeHelper.GetParent(node);
        return node is null ? null : FirstVisible<DataGrid>(node);
    }

    private static T? FirstVisible<T>(DependencyObject root) where T : UIElement
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            // A hidden element is skipped together with everything inside it.
            if (child is T found && found.IsVisible) return found;
            if (child is UIElement element && !element.IsVisible) continue;
            if (FirstVisible<T>(child) is { } nested) return nested;
        }
        return null;
    }

    private void Step(int direction)
    {
        // A missing end borrows the other, or today when both are missing. A reversed range is
        // swapped before stepping.
        DateTime from = From?.Date ?? To?.Date ?? Today;
        DateTime to = To?.Date ?? from;
        if (to < from) (from, to) = (to, from);
        (DateTime From, DateTime To)? step = Steps?.Step(from, to, direction);
        if (step is { } asked) { Set(asked.From, asked.To); return; }
        if (IsYear(from, to))
        {
            // The next year is computed from the stepped start: 01.01.2024–31.12.2024 forward
            // gives 01.01.2025–31.12.2025.
            Set(from.AddYears(direction), from.AddYears(direction + 1).AddDays(-1));
            return;
        }
        if (IsMonth(from, to))
        {
            // The start stays on day 1 and the end is taken from the new month, so
            // 01.02–29.02.2024 back gives 01.01–31.01.2024 rather than a 29-day shift.
            DateTime month = from.AddMonths(direction);
            Set(month, month.AddMonths(1).AddDays(-1));
            return;
        }
        // An inclusive count: the 10th to the 16th is 7 days, so forward gives the 17th to the
        // 23rd.
        int days = (to - from).Days + 1;
        Set(from.AddDays(direction * days), to.AddDays(direction * days));
    }

    /// <summary>
    /// Whole calendar months only: 01.02.2024–29.02.2024 counts, 02.02–01.03 does not.
    /// </summary>
    private static bool IsMonth(DateTime from, DateTime to) =>
        from.Day == 1 && to == from.AddMonths(1).AddDays(-1);

    private static bool IsYear(DateTime from, DateTime to) =>
        from.Day == 1 && from.Month == 1 && to == from.AddYears(1).AddDays(-1);

    private void Mark()
    {
        DateTime? from = From?.Date;
        DateTime? to = To?.Date;
        TodayButton.Tag = Mark(from == Today && to == Today);
        YesterdayButton.Tag = Mark(from == Today.AddDays(-1) && to == Today.AddDays(-1));
        WeekButton.Tag = Mark(from == Monday(Today) && to == Monday(Today).AddDays(6));
        // Lit only for the current month, while IsMonth alone accepts any whole month.
        MonthButton.Tag = Mark(from is { } a && to is { } b && a == new DateTime(Today.Year, Today.Month, 1) && IsMonth(a, b));
        AllTimeButton.Tag = Mark(from is null && to is null);
        AllTimeChip.Tag = AllTimeButton.Tag;
        AllTimeMark.Visibility = AllTimeButton.Tag is null ? Visibility.Collapsed : Visibility.Visible;
        YearButton.Tag = Mark(from == new DateTime(Today.Year, 1, 1) && to == new DateTime(Today.Year, 12, 31));
        // Comes after the tags are set, since Caption reads the "on" tags.
        ChipText.Text = Caption(from, to);
    }

    /// <summary>Ready periods read as their button; any other range reads as its own dates.</summary>
    private string Caption(DateTime? from, DateTime? to)
    {
        // When the all-time chip sits beside it, the period chip asks for a day instead of
        // repeating "Всё время".
        if (from is null && to is null) return AllTimeBeside ? "Выбрать день" : "Всё время";
        foreach (Button button in new[] { TodayButton, YesterdayButton, WeekButton, MonthButton, YearButton })
            if ((button.Tag as string) == "on") return (string)button.Content;
        if (from is not { } a) return $"по {to:dd.MM.yyyy}";
        if (to is not { } b) return $"с {a:dd.MM.yyyy}";
        if (IsMonth(a, b))
        {
            // The first letter of the culture's month name is raised.
            string month = a.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU"));
            return char.ToUpperInvariant(month[0]) + month[1..];
        }
        if (a == b) return $"{a:dd.MM.yyyy}";
        // Two-digit years appear only when the range crosses a year.
        return a.Year != b.Year ? $"{a:dd.MM.yy} – {b:dd.MM.yy}" : $"{a:dd.MM} – {b:dd.MM}";
    }

    private static string? Mark(bool chosen) => chosen ? "on" : null;
}
