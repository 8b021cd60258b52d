/*
 * Runs a step-by-step tour over a host panel by laying a dimming layer and a hint card on top of
 * it. Start attaches the layer and schedules Show. Show reads the current step and cuts a rounded
 * hole in the shade over that step's target element. It then frames the hole and places the card
 * beside it with Place. The buttons and keys call Go or Close. Close detaches the layer and
 * reports through Finished whether the user went past the last step. The static Request and Find
 * members let other code ask for a tour and locate its target elements.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
// Экскурсия по программе: затемнение с подсветкой элемента и карточка-подсказка по шагам.

namespace VelvoRix.App.Infrastructure;

public sealed class AppTour
{
    // Запрос экскурсии: кто подписан на Requested, тот её и запускает.
    public static event Action? Requested;

    public static void Request() => Requested?.Invoke();

    private readonly Panel _host;
    private readonly IReadOnlyList<TourStep> _steps;
    private readonly Grid _layer;
    private readonly Path _shade;
    private readonly Border _frame;
    private readonly Canvas _canvas;
    private readonly Border _card;
    private readonly TextBlock _counter, _title, _text;
    private readonly Button _back, _next, _skip;
    /// <summary>
    /// Current step. Go keeps it at zero or above, and going past the last step closes the tour
    /// instead of storing the index.
    /// </summary>
    private int _index;

    /// <summary>
    /// Raised with true after "Done" on the last step, and with false on Skip or Escape.
    /// </summary>
    public event Action<bool>? Finished;

    public AppTour(Panel host, IReadOnlyList<TourStep> steps)
    {
        _host = host;
        _steps = steps;

        // Focus sits on the Next button, which is a descendant of this layer, so the tunnelling
        // PreviewKeyDown passes through the layer first.
        _layer = new Grid { Focusable = true, FocusVisualStyle = null };
        // Alpha 0xA8 is 168 of 255, so the area outside the highlight is dimmed to about two
        // thirds.
        _shade = new Path { Fill = new SolidColorBrush(Color.FromArgb(0xA8, 0, 0, 0)) };
        _frame = new Border
        {
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false,
        };
        // A resource reference rather than a fixed brush, so the frame follows theme changes while
        // the tour is open.
        _frame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        _canvas = new Canvas();
        _card = new Border
        {
            Width = 420,                      // фиксированная ширина: высоту текста меряем по ней же
            Padding = new Thickness(20, 16, 20, 14),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2),
        };
        _card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        _card.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
        _card.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35 };

        _counter = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 4) };
        _counter.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        _title = new TextBlock { FontSize = 18, FontWeight = FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        _text = new TextBlock
        {
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0), LineHeight = 21,
        };

        _back = new Button { Content = "Назад", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        _next = new Button { MinWidth = 110 };
        _next.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        _skip = new Button { Content = "Пропустить", MinWidth = 100 };

        DockPanel buttons = new()
        {
            Margin = new Thickness(0, 16, 0, 0),
            // Последняя кнопка не растягивается на остаток ширины.
            LastChildFill = false,
        };
        DockPanel.SetDock(_skip, Dock.Left);
        DockPanel.SetDock(_next, Dock.Right);
        DockPanel.SetDock(_back, Dock.Right);
        buttons.Children.Add(_skip);
        buttons.Children.Add(_next);
        buttons.Children.Add(_back);

        _card.Child = new StackPanel { Children = { _counter, _title, _text, buttons } };

        _canvas.Children.Add(_frame);
        _canvas.Children.Add(_card);
        _layer.Children.Add(_shade);
        _layer.Children.Add(_canvas);
        // Перекрывает весь вид, даже если хозяин — Grid со строками и колонками.
        Grid.SetColumnSpan(_layer, 99);
        Grid.SetRowSpan(_layer, 99);
        // Draws the layer above the host's other children, which normally keep the default Z-index
        // of 0.
        Panel.SetZIndex(_layer, 1000);

        _back.Click += (_, _) => Go(_index - 1);
        _next.Click += (_, _) => Go(_index + 1);
        _skip.Click += (_, _) => Close(completed: false);
        _layer.PreviewKeyDown += OnKey;
        _host.SizeChanged += OnHostResized;
    }

    /// <summary>
    /// Derived from whether the layer is attached, so there is no separate flag to keep in sync.
    /// </summary>
    public bool IsRunning => _layer.Parent != null;

    public void Start()
    {
        if (_steps.Count == 0) return;
        // The guard prevents adding the layer twice; calling Start during a tour just restarts it
        // at step 0.
        if (!IsRunning) _host.Children.Add(_layer);
        _index = 0;
        // Показ после раскладки, чтобы размеры хозяина были уже известны.
        _host.Dispatcher.BeginInvoke(Show, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Go(int index)
    {
        // Stepping past the end completes the tour, while -1 from Left on the first step clamps to
        // 0 and re-shows that step.
        if (index >= _steps.Count) { Close(completed: true); return; }
        _index = Math.Max(0, index);
        Show();
    }

    private void OnKey(object sender, WpfKeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(completed: false); break;
            case Key.Space: case Key.Right: case Key.Enter: Go(_index + 1); break;
            case Key.Left: Go(_index - 1); break;
            default: return;
        }
        // Only recognised keys are marked handled; any other key passes on to the focused control.
        e.Handled = true;
    }

    private void OnHostResized(object sender, SizeChangedEventArgs e)
    {
        // The hole and the card position depend on host size, so they are recomputed whenever the
        // host is resized.
        if (IsRunning) Show();
    }

    private void Close(bool completed)
    {
        _host.SizeChanged -= OnHostResized;
        // After this, IsRunning is false, so a Show still queued on the dispatcher does nothing.
        _host.Children.Remove(_layer);
        Finished?.Invoke(completed);
    }

    private void Show()
    {
        if (!IsRunning) return;
        TourStep step = _steps[_index];
        _counter.Text = $"Шаг {_index + 1} из {_steps.Count}";
        _title.Text = step.Title;
        _text.Text = step.Text;
        _back.Visibility = _index == 0 ? Visibility.Collapsed : Visibility.Visible;
        _next.Content = _index == _steps.Count - 1 ? "Готово" : "Далее →";

        Size window = new(_host.ActualWidth, _host.ActualHeight);
        RectangleGeometry full = new(new Rect(window));

        // The target is resolved anew on every Show. If it is missing, hidden, zero-width or
        // outside the host, nothing is highlighted and the card is centred.
        FrameworkElement? target = step.Target?.Invoke();
        Rect? lit = null;
        // Не просто видимый, а видимый внутри нашего же дерева.
        if (target != null
            && target.IsVisible
            && target.ActualWidth > 0
            && target.IsDescendantOf(_host))
        {
            // In host coordinates with a 6-pixel margin. For example, a 200×40 target at (100,50)
            // gives the hole (94,44,212,52), cut to the window's bounds.
            Rect hole = target.TransformToAncestor(_host).TransformBounds(new Rect(target.RenderSize));
            hole.Inflate(6, 6);
            hole.Intersect(new Rect(window));
            if (!hole.IsEmpty) lit = hole;
        }
        if (lit is { } rect)
        {
            // Exclude subtracts the rounded rectangle from the full area, so the target shows
            // through undimmed. Its 8-pixel radius matches the frame's corner radius.
            _shade.Data = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                full,
                new RectangleGeometry(rect, 8, 8));
            _frame.Visibility = Visibility.Visible;
            _frame.Width = rect.Width;
            _frame.Height = rect.Height;
            Canvas.SetLeft(_frame, rect.Left);
            Canvas.SetTop(_frame, rect.Top);
        }
        else
        {
            _shade.Data = full;
            _frame.Visibility = Visibility.Collapsed;
        }

        // Measuring at the fixed width with unbounded height gives the wrapped text height before
        // the card is placed.
        _card.Measure(new Size(_card.Width, double.PositiveInfinity));
        Size card = _card.DesiredSize;
        (double x, double y) = lit is { } hole2 ? Place(hole2, card, window) : ((window.Width - card.Width) / 2, (window.Height - card.Height) / 2);
        // Keeps a 16-pixel margin from the edges. When the card is larger than the window, Max
        // wins and the card is pinned at 16.
        Canvas.SetLeft(_card, Math.Max(16, Math.Min(x, window.Width - card.Width - 16)));
        Canvas.SetTop(_card, Math.Max(16, Math.Min(y, window.Height - card.Height - 16)));

        _next.Focus();
    }

    // Карточка ставится справа, слева, снизу или сверху от подсветки — где хватает места.
    private static (double X, double Y) Place(Rect lit, Size card, Size window)
    {
        // Tries right, left, below and above in that order. For example, with a 1200×800 window, a
        // 420×200 card and a hole from x 100 to 400 at y 100, the first test gives 400+18+420=838
        // ≤ 1184, so the card goes at (418,100).
        const double gap = 18, edge = 16;
        if (lit.Right + gap + card.Width <= window.Width - edge) return (lit.Right + gap, lit.Top);
        if (lit.Left - gap - card.Width >= edge) return (lit.Left - gap - card.Width, lit.Top);
        if (lit.Bottom + gap + card.Height <= window.Height - edge) return (lit.Left, lit.Bottom + gap);
        if (lit.Top - gap - card.Height >= edge) return (lit.Left, lit.Top - gap - card.Height);
        // Fallback: the card overlaps the hole's lower-right corner, and Show's clamping keeps it
        // on screen.
        return (lit.Right - card.Width - 28, lit.Bottom - card.Height - 28);
    }

    // Первый видимый элемент визуального дерева, подходящий под условие.
    public static FrameworkElement? Find(DependencyObject? root, Func<FrameworkElement, bool> match)
    {
        // Depth-first search: each child is tested before its own descendants, and those
        // descendants are searched before the next sibling.
        if (root == null) return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element && element.IsVisible && match(element)) return element;
            FrameworkElement? inside = Find(child, match);
            if (inside != null) return inside;
        }
        return null;
    }
}
