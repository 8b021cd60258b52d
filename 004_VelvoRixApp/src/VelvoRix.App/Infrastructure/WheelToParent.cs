using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure;

/// <summary>Hands the mouse wheel on to the scroll viewer that contains a <see cref="DataGrid"/> as soon as the grid
/// has nothing left to scroll — so the whole page scrolls instead of the table being trapped in its own box.</summary>
public static class WheelToParent
{
    private static bool _registered;

    public static void Register()
    {
        // A class handler applies to every DataGrid. Registering twice would run it twice for each
        // wheel turn.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Events that are already handled are left alone.
        if (e.Handled || sender is not DataGrid grid) return;

        // The grid's own list still has room: let it scroll itself.
        if (Inner(grid) is { } inner && CanScroll(inner, e.Delta)) return;

        // With no outer scroll viewer, the grid keeps the event.
        if (Outer(grid) is not { } scroller) return;

        e.Handled = true;
        // The wheel turn is raised again on the outer viewer, so the page scrolls instead of the
        // grid.
        scroller.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = grid
        });
    }

    private static bool CanScroll(ScrollViewer viewer, int delta)
    {
        if (viewer.ScrollableHeight <= 0) return false;
        // A positive delta scrolls up, so there must be offset left above; otherwise there must be
        // room below.
        return delta > 0 ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight;
    }

    private static ScrollViewer? Inner(DependencyObject element)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            // The first scroll viewer found inside the grid is taken as the grid's own.
            if (child is ScrollViewer viewer) return viewer;
            if (Inner(child) is { } deeper) return deeper;
        }
        return null;
    }

    private static ScrollViewer? Outer(DependencyObject element)
    {
        // Walks upward and returns the nearest enclosing scroll viewer.
        for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is ScrollViewer viewer) return viewer;
        return null;
    }
}
