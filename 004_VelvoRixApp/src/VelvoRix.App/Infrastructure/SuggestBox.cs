namespace VelvoRix.App.Infrastructure;

using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

using VelvoRix.Services;

/// <summary>Поле со списком, в котором можно и выбрать из списка, и напечатать своё — лицо на месте работ не лезет в справочник.</summary>
/// <remarks>
/// Список открывается сам с первым введённым знаком. При совпадении ровно с одним именем список не вспыхивает
/// после каждого выбора.
/// </remarks>
public sealed class SuggestBox : UserControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(SuggestBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(SuggestBox), new PropertyMetadata(null));

    /// <summary>Что написать в строке для добавления — телефон у формы лица; null значит — режима нет.</summary>
    public static readonly DependencyProperty ManualTextProperty = DependencyProperty.Register(
        nameof(ManualText), typeof(string), typeof(SuggestBox), new PropertyMetadata(null));

    /// <summary>Привести написанное к нормальной записи при выходе: номер — к виду +7XXXXXXXXXX.</summary>
    public static readonly DependencyProperty NormalizerProperty = DependencyProperty.Register(
        nameof(Normalizer), typeof(Func<string, string>), typeof(SuggestBox), new PropertyMetadata(null));

    /// <summary>
    /// Passed to NameMatcher.Suggest as the maximum number of suggestions.
    /// </summary>
    private const int Limit = 50;

    /// <summary>Метка строки для добавления вручную.</summary>
    private static readonly object ManualTag = new();

    private readonly TextBox _box;
    private readonly ListBox _list;
    private readonly Popup _popup;
    /// <summary>
    /// Set while Pick writes Text, so TextChanged does not reopen the list that Pick is closing.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// Set once the manual row is chosen. Leave then keeps the typed text instead of snapping it to
    /// a directory name. Pick clears it.
    /// </summary>
    private bool _manual;

    // Окно владельца: без этого список подвисает после сдвига окна и при переключении на «Записи».
    private Window? _window;

    public SuggestBox()
    {
        _box = new TextBox();
        _list = new ListBox { MaxHeight = 280, Focusable = false, BorderThickness = new Thickness(0) };

        // Двухстороннее через Binding, а не через CLR-свойство: иначе Pick/очистка не дёргали бы TwoWay до проставления Text и терялась бы текстовая правка до blur.
        _box.SetBinding(TextBox.TextProperty, new Binding(nameof(Text)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        // Only typing in the focused box opens the list. Text set from a binding or by Pick stays
        // quiet.
        _box.TextChanged += (_, _) => { if (!_quiet && _box.IsKeyboardFocused) Show(all: false); };
        _box.PreviewKeyDown += OnKeyDown;
        _box.LostKeyboardFocus += (_, _) => Leave();

        // Пункт по клавишам не встаёт: сдвиг фокуса со строки ввода переписал бы то, что человек напечатал.
        var noFocus = new Style(typeof(ListBoxItem));
        noFocus.Setters.Add(new Setter(FocusableProperty, false));
        _list.ItemContainerStyle = noFocus;
        // Tunneling handler, so the pick happens on press. Handled keeps the ListBox from running
        // its own selection on the click.
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // События строк поднимает панель, OriginalSource — то, что под мышью.
            if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem item)
            {
                // Rows are either name strings or the manual TextBlock. Clicks on anything else
                // are ignored.
                switch (item.Content)
                {
                    case string name:
                        Pick(name);
                        e.Handled = true;
                        break;
                    case FrameworkElement { Tag: var tag } when ReferenceEquals(tag, ManualTag):
                        Manual();
                        e.Handled = true;
                        break;
                }
            }
        };

        // StaysOpen keeps the popup from closing by itself. Pick, Escape, Leave and the window
        // events in Follow close it.
        _popup = new Popup
        {
            PlacementTarget = _box,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            Child = PopupFrame.Around(_list),
        };

        // Not focusable, so clicking it does not pull focus from the box and trigger Leave.
        var button = new Button { Content = "▾", Focusable = false, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(4, 0, 0, 0), ToolTip = "Весь список" };
        button.Click += (_, _) =>
        {
            // Focus returns to the box so arrows, Enter and typing keep driving the list.
            _box.Focus();
            if (_popup.IsOpen)
                _popup.IsOpen = false;
            else
                Show(all: true);
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_box);
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        grid.Children.Add(_popup);
        Content = grid;

        // Loaded and Unloaded can fire more than once. Follow unsubscribes from the previous
        // window first, so handlers never double up.
        Loaded += (_, _) => Follow(Window.GetWindow(this));
        Unloaded += (_, _) => Follow(null);
    }

    /// <summary>Закрывать список, когда окно, где он открыт, ушло в сторону или отправилось под другие окна, — иначе держится над чужим окном и после ухода на «Записи».</summary>
    private void ClosePopup(object? sender, EventArgs e) => _popup.IsOpen = false;

    private void Follow(Window? window)
    {
        if (_window is not null)
        {
            _window.Deactivated -= ClosePopup;
            _window.LocationChanged -= ClosePopup;
        }

        _window = window;
        if (window is null)
            return;

        window.Deactivated += ClosePopup;
        window.LocationChanged += ClosePopup;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Что написать — добавить этого лица в справочник по ходу.</summary>
    public string? ManualText
    {
        get => (string?)GetValue(ManualTextProperty);
        set => SetValue(ManualTextProperty, value);
    }

    public Func<string, string>? Normalizer
    {
        get => (Func<string, string>?)GetValue(NormalizerProperty);
        set => SetValue(NormalizerProperty, value);
    }

    /// <summary>
    /// Each item is shown by its ToString; a null result becomes "" and a null source gives an
    /// empty list.
    /// </summary>
    private List<string> Names => ItemsSource?.Cast<object>().Select(o => o.ToString() ?? "").ToList() ?? [];

    private void Show(bool all)
    {
        // With all, the filter is null, which lists everything. Otherwise the normalized text is
        // used, or the raw text when there is no normalizer or it returns null.
        var suggestions = NameMatcher.Suggest(Names, all ? null : Normalizer?.Invoke(Text) ?? Text, Limit);
        // In the full list the manual row always appears. While typing, it appears only once the
        // text is non-blank.
        var manual = ManualText is not null && (all || !string.IsNullOrWhiteSpace(Text)) ? ManualText : null;
        // While typing, one suggestion equal to the text closes the list so it does not flash
        // after a pick.
        if ((suggestions.Count == 0 && manual is null) || (!all && suggestions.Count == 1 && suggestions[0] == Text))
        {
            _popup.IsOpen = false;
            return;
        }

        var items = suggestions.Cast<object>().ToList();
        if (manual is not null)
        {
            var manualRow = new TextBlock { Text = $"✎  {manual}", Tag = ManualTag, Margin = new Thickness(0, 2, 0, 2) };
            manualRow.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            items.Add(manualRow);
        }

        _list.ItemsSource = items;
        // Nothing is highlighted at first. Enter then just closes the list, and Tab moves on
        // without picking.
        _list.SelectedIndex = -1;
        // The popup is at least as wide as the whole control, including the button.
        _popup.MinWidth = ActualWidth;
        _popup.IsOpen = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                if (!_popup.IsOpen) break;
                // With nothing selected (-1), Up lands on the first row.
                _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;
            case Key.Down:
                if (!_popup.IsOpen)
                    Show(all: string.IsNullOrWhiteSpace(Text));
                else
                {
                    // Stops at the last row, which may be the manual row.
                    _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true;
                break;

            case Key.Enter:
                if (!_popup.IsOpen) break;
                if (_list.SelectedItem is string name)
                    Pick(name);
                // The manual row
                else if (_list.SelectedItem is FrameworkElement { Tag: var tag } && ReferenceEquals(tag, ManualTag))
                    Manual();
                else
                    _popup.IsOpen = false;
                e.Handled = true;
                break;
            case Key.Tab:
                // Tab picks only a highlighted name, never the manual row. It is not marked
                // handled, so focus still moves on.
                if (!_popup.IsOpen || _list.SelectedItem is not string highlighted) break;
                Pick(highlighted);
                break;
            case Key.Escape:
                if (_popup.IsOpen)
                {
                    _popup.IsOpen = false;
                    e.Handled = true;
                }
                break;
        }
    }

    private void Pick(string name)
    {
        _manual = false;
        _quiet = true;
        Text = name;
        // Caret goes to the end so further typing appends.
        _box.CaretIndex = name.Length;
        _quiet = false;
        _popup.IsOpen = false;
    }

    private void Manual()
    {
        _manual = true;
        _popup.IsOpen = false;
        _box.Focus();
        _box.CaretIndex = _box.Text.Length;
    }

    private void Leave()
    {
        _popup.IsOpen = false;
        // Normalizing runs first and applies even in manual mode. The early return keeps the
        // normalized value from being matched against names as well.
        var normalized = Normalizer?.Invoke(Text);
        if (normalized is not null && normalized != Text)
        {
            Pick(normalized);
            return;
        }
        if (_manual)
            return;

        // Имя из списка, написанное иначе, встаёт в написании справочника: ТО, цена и склад встают по имени.
        if (NameMatcher.Exact(Names, Text) is { } exact && exact != Text)
            Pick(exact);
    }
}
