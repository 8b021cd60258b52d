using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

/// <summary>
/// The calendar's scrolled grid (its child is the ScrollViewer of the page's template): a click on free time books it,
/// a double-click opens a record, dragging a record moves it to another time or column, dragging its lower edge changes
/// its length. It scrolls to the working hours and to a record found from another page, fits the scale and the columns
/// to its visible size and moves the time-now line once a minute while shown.
/// </summary>
public sealed class CalendarGrid : Decorator
{
    private const double Header = 40;   // the column titles above the grid, as the template lays them out
    private const double Axis = 48;     // the hour axis on the left
    private const double ColumnGap = 4; // the right margin of a column
    private const double Edge = 6;      // the lower edge of a record: dragging it changes the length

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMinutes(1) };
    private CalendarPageViewModel? _page; // the page listened to while the grid is shown
    private Drag? _drag;
    private bool _dragging;

    private sealed record Drag(AppointmentBlock Block, ListBoxItem Item, CalendarColumn Column, Point From, bool Resize);

    public CalendarGrid()
    {
        _clock.Tick += (_, _) => _page?.UpdateNow();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private ScrollViewer? Scroll => Child as ScrollViewer;

    private void Attach()
    {
        // Loaded can come more than once; detaching first keeps handlers from being added twice.
        Detach();
        if (DataContext is not CalendarPageViewModel page || Scroll is not { } scroll)
            return;
        _page = page;
        page.DayShown += ScrollToStart;
        page.RevealRequested += Reveal;
        page.PropertyChanged += OnPageChanged;
        scroll.ScrollChanged += OnScrollChanged;
        // The time-now line is set at once rather than after the first one-minute tick.
        page.UpdateNow();
        _clock.Start();
        Fit();
        // The start-up scroll first, then a record that another page asked to show.
        ScrollToStart();
        Reveal();
    }

    private void Detach()
    {
        _clock.Stop();
        if (_page is not { } page)
            return;
        page.DayShown -= ScrollToStart;
        page.RevealRequested -= Reveal;
        page.PropertyChanged -= OnPageChanged;
        if (Scroll is { } scroll)
            scroll.ScrollChanged -= OnScrollChanged;
        _page = null;
    }

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CalendarPageViewModel.Columns))
            Dispatcher.InvokeAsync(Fit, DispatcherPriority.Loaded); // another number of columns shares the width
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The record lists inside raise it too: only the grid's own visible size counts.
        if (e.OriginalSource == Scroll && (e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0))
            Fit();
    }

    private void Fit()
    {
        if (_page is not { } page || Scroll is not { } scroll)
            return;
        // The header row is taken out of the height the hours may use.
        page.SetGridHeight(scroll.ViewportHeight - Header);
        // Max(1, …) avoids dividing by zero with no columns. Example: width 1000 and 4 columns
        // give (1000 − 48) / 4 − 4 = 234.
        page.SetColumnWidth((scroll.ViewportWidth - Axis) / Math.Max(1, page.Columns.Count) - ColumnGap);
    }

    // After the layout, so that the new day's height is already there.
    private void ScrollToStart() => Dispatcher.InvokeAsync(() =>
    {
        if (_page is { } page)
            Scroll?.ScrollToVerticalOffset(Header + page.StartOffset);
    }, DispatcherPriority.Loaded);

    private void Reveal() => Dispatcher.InvokeAsync(() =>
    {
        if (_page is not { } page || Scroll is not { } scroll || page.TakeReveal() is not { } block)
            return;
        var column = page.Columns.FindIndex(c => c.Blocks.Contains(block));
        // Centres the record in the view. Example: Top 600, Height 60 and viewport 400 give 40 +
        // 600 − 170 = 470.
        scroll.ScrollToVerticalOffset(Header + block.Top + (block.Height - scroll.ViewportHeight) / 2);
        scroll.ScrollToHorizontalOffset(Axis + column * (page.ColumnWidth + ColumnGap) + (page.ColumnWidth - scroll.ViewportWidth) / 2);
    }, DispatcherPriority.Loaded);

    protected override async void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // Only presses on a record are handled here; a click on free time is handled on release.
        if (_page is not { } page || Up<ListBoxItem>(e.OriginalSource) is not { DataContext: AppointmentBlock block } item)
            return;
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            await page.EditAsync(block);
        }
        else if (page.CanChange(block) && Up<ListBox>(item)?.DataContext is CalendarColumn column)
            _drag = new Drag(block, item, column, e.GetPosition(this), OnEdge(item, e));
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (_drag is not { } drag)
        {
            // The lower edge of a record that may be changed: the cursor says it stretches.
            Cursor = Up<ListBoxItem>(e.OriginalSource) is { DataContext: AppointmentBlock block } item && OnEdge(item, e)
                && _page?.CanChange(block) == true ? Cursors.SizeNS : null;
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag();
            return;
        }
        var shift = e.GetPosition(this) - drag.From;
        if (!_dragging)
        {
            // Below both thresholds it is still a click.
            if (Math.Abs(shift.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(shift.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _dragging = true;
            drag.Item.IsHitTestVisible = false; // the column under the pointer is found past the dragged record
            CaptureMouse();
        }
        if (drag.Resize)
            drag.Item.Height = Math.Max(2 * Edge, drag.Block.Height + shift.Y);
        else
            drag.Item.RenderTransform = new TranslateTransform(shift.X, shift.Y);
    }

    protected override async void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Read before EndDrag clears them.
        var (drag, dragged) = (_drag, _dragging);
        EndDrag();
        if (_page is not { } page)
            return;
        if (drag is not null && dragged)
        {
            e.Handled = true;
            // The vertical shift is snapped to minutes. Resizing keeps the start and changes the
            // length; moving shifts the start and keeps the length.
            var minutes = page.SnapMinutes((e.GetPosition(this) - drag.From).Y);
            var length = drag.Block.Appointment.DurationMinutes;
            if (drag.Resize)
                await page.MoveAsync(drag.Block, drag.Column, 0, length + minutes);
            else
                await page.MoveAsync(drag.Block, Up<ListBox>(InputHitTest(e.GetPosition(this)))?.DataContext as CalendarColumn ?? drag.Column, minutes, length);
        }
        // A click on free time of a column (its canvas, not a record) books that time.
        else if (e.OriginalSource is Canvas { IsItemsHost: true, DataContext: CalendarColumn column } grid)
            await page.NewAtAsync(column, e.GetPosition(grid).Y);
    }

    /// <summary>
    /// Losing capture ends the drag with no move saved.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndDrag();
    }

    /// <summary>The drag ends: the record goes back to its place until the day is read again.</summary>
    private void EndDrag()
    {
        if (_drag is { } drag)
        {
            drag.Item.ClearValue(HeightProperty);
            drag.Item.ClearValue(RenderTransformProperty);
            drag.Item.ClearValue(IsHitTestVisibleProperty);
        }
        _drag = null;
        // Capture is released only if the drag actually took it.
        if (_dragging)
        {
            _dragging = false;
            ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// True within Edge (6 px) of the record's bottom.
    /// </summary>
    private static bool OnEdge(FrameworkElement item, MouseEventArgs e) => item.ActualHeight - e.GetPosition(item).Y <= Edge;

    private static T? Up<T>(object? from) where T : DependencyObject
    {
        // Text elements are not Visuals, and VisualTreeHelper.GetParent throws on them, so their
        // logical parent is used.
        for (var d = from as DependencyObject; d is not null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T found)
                return found;
        return null;
    }
}
