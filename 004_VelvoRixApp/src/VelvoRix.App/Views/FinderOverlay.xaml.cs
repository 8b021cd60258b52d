/*
 * Shows a keyboard-driven finder over the window and routes its input to a FinderViewModel. When
 * the overlay becomes visible it remembers the focused element, puts focus in Box and, if
 * Motion.On, fades the scrim in and slides the card down 8 pixels into place. When the overlay
 * hides, that element gets focus back if it is still visible. Escape, Up, Down and Enter drive the
 * finder, and a click on a row opens it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

public partial class FinderOverlay
{
    /// <summary>
    /// Focus owner captured on show and restored on hide.
    /// </summary>
    private IInputElement? _before;

    public FinderOverlay()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) Shown();
            else if (_before is UIElement { IsVisible: true } before) before.Focus();
        };
    }

    private FinderViewModel? Finder => DataContext as FinderViewModel;

    private void Shown()
    {
        _before = Keyboard.FocusedElement;
        // Queued at Input priority rather than run at once, then focused both logically and by
        // keyboard.
        Dispatcher.BeginInvoke(() => { Box.Focus(); Keyboard.Focus(Box); }, System.Windows.Threading.DispatcherPriority.Input);
        if (!Motion.On) return;
        Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Motion.Ms(120)));
        var slide = new System.Windows.Media.TranslateTransform(0, -8);
        Card.RenderTransform = slide;
        slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(-8, 0, Motion.Ms(160)) { EasingFunction = Motion.Quick });
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        var finder = Finder;
        if (finder == null) return;
        switch (e.Key)
        {
            case Key.Escape: finder.Close(); e.Handled = true; break;
            case Key.Down: finder.Move(1); e.Handled = true; break;
            case Key.Up: finder.Move(-1); e.Handled = true; break;
            // Enter on a focused button is left to that button.
            case Key.Enter when Keyboard.FocusedElement is not Button:
                finder.OpenRowCommand.Execute(finder.Selected); e.Handled = true; break;
        }
    }

    private void OnScrim(object sender, MouseButtonEventArgs e) => Finder?.Close();
    private void OnCard(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void OnRow(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the row item, so a click on a button inside the row
        // does not also open the row.
        for (var p = e.OriginalSource as DependencyObject; p != null && p != sender; p = TreeWalk.Parent(p))
            if (p is System.Windows.Controls.Primitives.ButtonBase) return;
        if (sender is ListBoxItem { DataContext: FinderRow row })
            Finder?.OpenRowCommand.Execute(row);
    }
}
