/*
 * Wraps a TextBox with a popup suggestion list. Typing flows two-way into Text, and the host
 * supplies suggestions through ItemsSource. A change of items, a focus gain or a focus request
 * calls OpenIfAny, which decides whether the popup shows. Picking a row by click or Enter passes
 * the item to PickCommand, then clears the text and returns focus to the field. The popup stays
 * only while the field has keyboard focus: focus loss, Escape, or the host window deactivating or
 * moving closes it. The window handlers are attached on Loaded and detached on Unloaded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Поле ввода с выпадающим списком подсказок: список открывается, пока в поле есть текст и есть что показать.
/// Выбор — стрелками и Enter или щелчком по строке.
/// </summary>
public sealed class PickerBox : UserControl
{
    /// <summary>
    /// Binds two-way by default, and the inner box pushes every keystroke here because its own
    /// binding uses the PropertyChanged trigger.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(PickerBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// A new collection goes to the list through OnItemsChanged and may open the popup. Assigning
    /// the same instance again, or changing items inside it, does not run that callback, so the
    /// popup is not reopened then.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(PickerBox),
            new PropertyMetadata(null, OnItemsChanged));

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(PickerBox));

    /// <summary>
    /// Receives the picked item itself. When it is null or CanExecute returns false, a pick still
    /// closes the popup and clears the text.
    /// </summary>
    public static readonly DependencyProperty PickCommandProperty =
        DependencyProperty.Register(nameof(PickCommand), typeof(ICommand), typeof(PickerBox));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(PickerBox), new PropertyMetadata(""));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public System.Collections.IEnumerable ItemsSource
    {
        get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public ICommand PickCommand
    {
        get => (ICommand)GetValue(PickCommandProperty);
        set => SetValue(PickCommandProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>
    /// The callback passes the new value to ShowAsSearch, which acts only when the value is true.
    /// </summary>
    public static readonly DependencyProperty IsSearchProperty =
        DependencyProperty.Register(nameof(IsSearch), typeof(bool), typeof(PickerBox),
            new PropertyMetadata(false, (d, e) => ((PickerBox)d).ShowAsSearch((bool)e.NewValue)));

    /// <summary>Вид поля поиска: значок лупы, скруглённая капсула и более бледная подсказка.</summary>
    public bool IsSearch
    {
        get => (bool)GetValue(IsSearchProperty);
        set => SetValue(IsSearchProperty, value);
    }

    private void ShowAsSearch(bool search)
    {
        if (!search) return;
        _box.SetValue(FieldHint.IconProperty, "\uE721");
        _box.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        // The wide left padding leaves room for the icon. The hint is moved to 40 below so the
        // placeholder starts roughly where typed text does.
        _box.Padding = new Thickness(38, 9, 14, 9);
        _box.MinHeight = 40;
        _box.VerticalContentAlignment = VerticalAlignment.Center;
        _hint.Margin = new Thickness(40, 0, 0, 0);
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "FaintTextBrush");
    }

    /// <summary>
    /// The callback runs only when the value changes, so the host must set a different nonzero
    /// value each time, for example 1 then 2. Setting 0 is ignored.
    /// </summary>
    public static readonly DependencyProperty FocusRequestProperty =
        DependencyProperty.Register(nameof(FocusRequest), typeof(int), typeof(PickerBox),
            new PropertyMetadata(0, OnFocusRequested));

    /// <summary>Запрос фокуса: каждое новое ненулевое значение выбирает вкладку с полем и ставит в него курсор.</summary>
    public int FocusRequest
    {
        get => (int)GetValue(FocusRequestProperty);
        set => SetValue(FocusRequestProperty, value);
    }

    private static void OnFocusRequested(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PickerBox)d;
        if ((int)e.NewValue == 0) return;
        // поле на невыбранной вкладке фокус не получит — сначала выбираем вкладку
        for (var item = (DependencyObject)box; item != null; item = VisualTreeHelper.GetParent(item) ?? LogicalTreeHelper.GetParent(item))
            if (item is TabItem tab) { tab.IsSelected = true; break; }
        // Runs at Input priority so the content of a tab that was just selected can be built
        // before focus is set. The caret goes to the end of the text, then the list opens if there
        // is text and there are suggestions.
        box.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            box._box.Focus();
            box._box.CaretIndex = box._box.Text.Length;
            box.OpenIfAny();
        });
    }

    private readonly TextBox _box = new();
    private readonly TextBlock _hint;
    /// <summary>
    /// MaxHeight makes long lists scroll. Focusable false keeps the arrow keys and typing in the
    /// text box.
    /// </summary>
    private readonly ListBox _list = new() { MaxHeight = 320, Focusable = false, BorderThickness = new Thickness(0) };
    private readonly Popup _popup;
    /// <summary>
    /// The window whose events are currently subscribed; null while the control is unloaded.
    /// </summary>
    private Window? _window;

    public PickerBox()
    {
        _box.SetBinding(TextBox.TextProperty, new Binding(nameof(Text)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        _box.PreviewKeyDown += OnKeyDown;
        // Clicking a row does not take focus, because rows are not focusable and the click is
        // handled in the preview handler below, so the list survives a click.
        _box.LostKeyboardFocus += (_, _) => _popup.IsOpen = false;
        _box.GotKeyboardFocus += (_, _) => OpenIfAny(); // вернулись в поле — список снова появляется без кликов

        _hint = new TextBlock { IsHitTestVisible = false, Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        _hint.SetBinding(TextBlock.TextProperty, new Binding(nameof(Placeholder)) { Source = this });
        // Bound to the inner box's text, not to Text. The converter hides the hint for any
        // non-empty string, including whitespace.
        _hint.SetBinding(VisibilityProperty, new Binding(nameof(Text)) { Source = _box, Converter = EmptyToVisible.Instance });

        // строки не забирают фокус у поля ввода, иначе поле потеряло бы фокус и закрыло список
        var rowStyle = new Style(typeof(ListBoxItem));
        rowStyle.Setters.Add(new Setter(FocusableProperty, false));
        _list.ItemContainerStyle = rowStyle;

        _list.SetBinding(ItemsControl.ItemTemplateProperty, new Binding(nameof(ItemTemplate)) { Source = this });
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // ContainerFromElement finds the row that holds the clicked element. Clicks outside
            // any row, such as on the scrollbar, fall through to the ListBox.
            if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem row && row.Content is { } item)
            {
                Pick(item);
                // Marking the event handled keeps the ListBox from processing the click as a
                // selection.
                e.Handled = true;
            }
        };

        // StaysOpen true stops the popup from closing on outside clicks by itself; the control
        // closes it explicitly. AllowsTransparency lets the frame's rounded corners show.
        _popup = new Popup
        {
            PlacementTarget = _box,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            Child = PopupFrame.Around(_list),
        };

        // The hint shares the box's grid cell, so it lies over the field without taking its own
        // space.
        Content = new Grid { Children = { _box, _hint, _popup } };

        // GetWindow can return null. Follow then only detaches from the previous window.
        Loaded += (_, _) => Follow(Window.GetWindow(this));
        Unloaded += (_, _) => Follow(null);
    }

    // Список не двигается вместе с окном, поэтому закрывается, когда окно уходит в фон или сдвигается.
    private void Follow(Window? window)
    {
        // Detaching first keeps a control that is reloaded into another window from leaving
        // handlers on the old one.
        if (_window != null)
        {
            _window.Deactivated -= ClosePopup;
            _window.LocationChanged -= ClosePopup;
        }
        _window = window;
        if (window == null) return;
        window.Deactivated += ClosePopup;
        window.LocationChanged += ClosePopup;
    }

    private void ClosePopup(object? sender, EventArgs e) => _popup.IsOpen = false;

    /// <summary>Пришли новые подсказки — список открывается, если есть что показать.</summary>
    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PickerBox)d;
        box._list.ItemsSource = e.NewValue as System.Collections.IEnumerable;
        box.OpenIfAny();
    }

    /// <summary>Открывает список, пока поле в фокусе и не пустое; выделяет предпочтительную строку, иначе первую. Пустой список закрывается.</summary>
    private void OpenIfAny()
    {
        var any = _list.Items.Count > 0;
        // Opens only when there are items, the field has keyboard focus and the text is not blank.
        // With items but blank text, the popup keeps its current state.
        if (any && _box.IsKeyboardFocused && !string.IsNullOrWhiteSpace(Text))
        {
            // The popup is never narrower than 420, even when the control is narrower.
            _popup.MinWidth = Math.Max(ActualWidth, 420);
            var preferred = _list.Items.Cast<object>().ToList().FindIndex(i => i is IPreferredPick { IsPreferred: true });
            // FindIndex gives -1 when no row is preferred, and Max turns that into 0. A preferred
            // row at index 2 gives selection 2.
            _list.SelectedIndex = Math.Max(0, preferred);
            _popup.IsOpen = true;
            return;
        }
        if (!any) _popup.IsOpen = false;
    }

    /// <summary>Клавиши при открытом списке: вверх-вниз — выбор строки, Enter — отбор, Escape — закрыть список.</summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // With the popup closed, the keys reach the text box unchanged.
        if (!_popup.IsOpen) return;
        switch (e.Key)
        {
            case Key.Enter:
                if (_list.SelectedItem is { } item) Pick(item);
                // Enter is handled even with no selection, so it does not go on to the text box or
                // a default button.
                e.Handled = true;
                break;
            case Key.Down:
                // Clamps at the last row. From no selection (-1), it moves to row 0.
                _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;
            case Key.Escape:
                _popup.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void Pick(object item)
    {
        _popup.IsOpen = false;
        if (PickCommand?.CanExecute(item) == true) PickCommand.Execute(item);
        // Clearing after the command empties both the field and, through the two-way binding, the
        // host's bound value.
        Text = "";
        _box.Focus();
    }

    /// <summary>Подсказка видна, пока поле пустое.</summary>
    private sealed class EmptyToVisible : IValueConverter
    {
        public static readonly EmptyToVisible Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The hint binding is one-way, so converting back is never needed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

internal static class PopupFrame
{
    /// <summary>
    /// Рамка с фоном и скруглением из темы вокруг содержимого выпадающего окна.
    /// </summary>
    public static Border Around(UIElement content)
    {
        var border = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(2), Child = content };
        // Resource references follow theme changes at run time instead of copying the current
        // brushes.
        border.SetResourceReference(Border.CornerRadiusProperty, "ControlCornerRadius");
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        return border;
    }
}
