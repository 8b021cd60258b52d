/*
 * Lays out a page's action buttons in one row of fixed height. Ordinary buttons that do not fit
 * move into a drop-down menu behind a "More" button that the panel creates itself. MeasureOverride
 * decides which buttons are hidden and stores them in _hidden, and ArrangeOverride and OpenMore
 * then read that list, so the layout and the menu follow the last measure pass. Main buttons are
 * never hidden. A menu item runs the hidden button's command or raises its Click event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace VelvoRix.App.Infrastructure;

/// Ряд кнопок действий страницы: кнопки, не поместившиеся в ширину, уходят в меню «Ещё».
/// Основные кнопки (стиль AccentButtonStyle или <see cref="KeepProperty"/>) в «Ещё» не
/// уходят и стоят в конце ряда, сразу за «Ещё».
public sealed class ActionBar : Panel
{
    private const double ButtonHeight = 36;

    private const double Gap = 2;

    /// <summary>Промежуток перед основной кнопкой и между кнопками однострочного режима.</summary>
    private const double AccentGap = 8;

    /// <summary>
    /// The "More" button is the panel's first child and survives SetButtons; it gets a real
    /// rectangle only while _hidden is non-empty.
    /// </summary>
    private readonly Button _more;

    /// <summary>
    /// Changing Keep on a button re-measures the bar, so the button can switch between hideable and
    /// main without any other trigger.
    /// </summary>
    public static readonly DependencyProperty KeepProperty = DependencyProperty.RegisterAttached(
        "Keep", typeof(bool), typeof(ActionBar),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static bool GetKeep(DependencyObject element) => (bool)element.GetValue(KeepProperty);

    public static void SetKeep(DependencyObject element, bool value) => element.SetValue(KeepProperty, value);

    /// <summary>
    /// Однострочный режим: «Ещё» встаёт первой, а обычные кнопки уходят в неё с начала
    /// ряда, пока ряд шире доступной ширины.
    /// </summary>
    public bool InOrder { get; set; }

    /// <summary>Заменяет кнопки страницы (без «Ещё»).</summary>
    public void SetButtons(IEnumerable<Button> buttons)
    {
        // Everything except _more is removed, so the new buttons land after it and keep their
        // given order.
        foreach (var old in InternalChildren.OfType<Button>().Where(b => !ReferenceEquals(b, _more)).ToList())
            Children.Remove(old);

        foreach (var button in buttons)
            Children.Add(button);
    }

    /// <summary>
    /// Refilled on each measure pass in row order; arrangement, tab stops and the menu all depend
    /// on it.
    /// </summary>
    private readonly List<Button> _hidden = [];

    public ActionBar()
    {
        // Единый размер шрифта кнопок действий.
        TextElement.SetFontSize(this, 14.5);

        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new TextBlock
        {
            Text = "\uE712", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0),
        });
        inner.Children.Add(new TextBlock { Text = "Ещё", VerticalAlignment = VerticalAlignment.Center });

        _more = new Button { Content = inner, ToolTip = "Остальные действия: не поместились в ширину окна" };
        AutomationProperties.SetName(_more, "Ещё");
        _more.SetResourceReference(FrameworkElement.StyleProperty, "GhostButtonStyle");
        _more.Click += (_, _) => OpenMore();

        Children.Add(_more);
    }

    /// <summary>Видимые кнопки страницы, без «Ещё».</summary>
    private IEnumerable<Button> Buttons() => InternalChildren.OfType<Button>().Where(b => !ReferenceEquals(b, _more) && b.Visibility != Visibility.Collapsed);

    /// <summary>
    /// The style test compares references with the resource found from this panel, so a style that
    /// merely derives from AccentButtonStyle does not make a button main.
    /// </summary>
    private bool IsMain(Button button) => GetKeep(button) || ReferenceEquals(button.Style, TryFindResource("AccentButtonStyle"));

    /// Кнопка в ряду действий: высота ряда, поля по бокам шире у основной.
    private void Shape(Button button)
    {
        // DesiredSize includes the margin, so the margin is zeroed and all spacing comes from Gap
        // and AccentGap.
        button.Margin = default;
        button.Height = ButtonHeight;
        button.Padding = IsMain(button) ? new Thickness(15, 0, 15, 0) : new Thickness(11, 0, 11, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
    }

    protected override Size MeasureOverride(Size available)
    {
        // Buttons measure at their natural width; this panel alone decides what fits.
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var buttons = Buttons().ToList();
        foreach (var button in buttons)
        {
            Shape(button);
            button.Measure(free);
        }

        Shape(_more);
        _more.Measure(free);

        _hidden.Clear();

        // Основные кнопки в «Ещё» не уходят.
        var ordered = buttons.Where(b => !IsMain(b)).ToList();
        var accents = buttons.Where(IsMain).ToList();

        if (InOrder)
        {
            // Overflows ignores its argument and recomputes the row width from the current
            // _hidden, so each hidden button is re-checked. Example: buttons 100 and 80, More 70,
            // available 150: 100+8+80 = 188 hides the first, 80+8+70 = 158 hides the second, and
            // 70 fits.
            foreach (var button in ordered.TakeWhile(Overflows))
                _hidden.Add(button);

            foreach (var button in buttons)
                button.IsTabStop = !_hidden.Contains(button);
            // Hidden buttons leave the tab order, and More is reachable only when it has something
            // to show.
            _more.IsTabStop = _hidden.Count > 0;

            // With no visible button and nothing hidden, OrderedWidth is -AccentGap, hence the
            // clamp.
            return new Size(Math.Max(0, OrderedWidth()), ButtonHeight);
        }

        // Example: ordinary buttons 100 and 80, one main button 120: 180 + 2 + 128 = 310.
        var widths = ordered.Sum(b => b.DesiredSize.Width) + Math.Max(0, ordered.Count - 1) * Gap
                     + accents.Sum(a => a.DesiredSize.Width + AccentGap);
        if (widths > available.Width)
        {
            widths += _more.DesiredSize.Width + Gap;
            // Continuing with available 250 and More 70: 310 + 72 = 382, dropping the 80 button
            // gives 300, and dropping the 100 button gives 198, which fits. Buttons leave from the
            // end of the row, and Insert(0) keeps _hidden in row order.
            for (var i = ordered.Count - 1; i >= 0 && widths > available.Width; i--)
            {
                widths -= ordered[i].DesiredSize.Width + Gap;
                _hidden.Insert(0, ordered[i]);
            }
        }

        foreach (var button in buttons)
            button.IsTabStop = !_hidden.Contains(button);
        _more.IsTabStop = _hidden.Count > 0;

        return new Size(Math.Max(0, widths), ButtonHeight);

        bool Overflows(Button candidate) => OrderedWidth() > available.Width;

        double OrderedWidth() =>
            buttons.Where(b => !_hidden.Contains(b)).Sum(b => b.DesiredSize.Width + AccentGap)
            + (_hidden.Count > 0 ? _more.DesiredSize.Width + AccentGap : 0) - AccentGap;
    }

    protected override Size ArrangeOverride(Size size)
    {
        // Извлечённые встают пустыми прямоугольниками; выполняются они только через «Ещё».
        var x = 0.0;
        // Hidden buttons stay in the visual tree but take up no space.
        var empty = new Rect(0, 0, 0, 0);
        var buttons = Buttons().ToList();

        if (InOrder)
        {
            // In single-row mode More sits at the left edge, and the visible buttons, main ones
            // included, follow in child order.
            _more.Arrange(_hidden.Count > 0 ? new Rect(0, 0, _more.DesiredSize.Width, ButtonHeight) : empty);
            if (_hidden.Count > 0)
                x = _more.DesiredSize.Width + AccentGap;

            foreach (var button in buttons)
            {
                button.Arrange(!_hidden.Contains(button) ? new Rect(x, 0, button.DesiredSize.Width, ButtonHeight) : empty);
                if (!_hidden.Contains(button))
                    x += button.DesiredSize.Width + AccentGap;
            }

            return size;
        }

        foreach (var button in buttons.Where(b => !IsMain(b)))
        {
            if (_hidden.Contains(button))
            {
                button.Arrange(empty);
            }
            else
            {
                button.Arrange(new Rect(x, 0, button.DesiredSize.Width, ButtonHeight));
                x += button.DesiredSize.Width + Gap;
            }
        }

        // In the default mode More stands after the visible ordinary buttons and before the main
        // ones.
        if (_hidden.Count > 0)
        {
            _more.Arrange(new Rect(x, 0, _more.DesiredSize.Width, ButtonHeight));
            x += _more.DesiredSize.Width + Gap;
        }
        else
        {
            _more.Arrange(empty);
        }

        foreach (var button in buttons.Where(IsMain))
        {
            // The previous step already added Gap, so this widens the space before every main
            // button to AccentGap.
            x += AccentGap - Gap;
            button.Arrange(new Rect(x, 0, button.DesiredSize.Width, ButtonHeight));
            x += button.DesiredSize.Width + Gap;
        }

        return size;
    }

    /// <summary>Меню «Ещё»: извлечённые кнопки с их подписью, подсказкой и доступностью.</summary>
    private void OpenMore()
    {
        // A new menu is built on each click, so its items match the current _hidden and each
        // button's current state.
        var menu = new ContextMenu { PlacementTarget = _more, Placement = PlacementMode.Bottom };
        foreach (var button in _hidden)
        {
            var name = AutomationProperties.GetName(button);
            // IsEnabled is read once when the menu opens, and Press checks CanExecute again at
            // click time.
            var item = new MenuItem
            {
                Header = !string.IsNullOrEmpty(name) ? name : button.Content as string,
                ToolTip = button.ToolTip,
                IsEnabled = button.IsEnabled
                            && (button.Command is null || button.Command.CanExecute(button.CommandParameter)),
            };
            item.Click += (_, _) => Press(button);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private static void Press(Button button)
    {
        if (button.Command is { } command)
        {
            if (command.CanExecute(button.CommandParameter))
                command.Execute(button.CommandParameter);
        }
        else
        {
            // A button without a command has the Click event raised from the button itself, so its
            // handlers run as if it had been pressed.
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
        }
    }
}
