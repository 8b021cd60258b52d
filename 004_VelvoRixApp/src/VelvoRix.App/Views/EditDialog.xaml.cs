using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

public partial class EditDialog : Window
{
    private readonly EditorViewModel _editor;

    /// <summary>
    /// Окно уже закрыто, фоновое сохранение из него возвращаться не должно.
    /// </summary>
    private bool _closed;
    private EditDialog(EditorViewModel editor)
    {
        InitializeComponent();
        DataContext = _editor = editor;
        SourceInitialized += (_, _) => AppTheme.HideCaptionTitle(this);

        // Шаблоны задают ширину в DIP, а есть лэптопы под 1366px — ужатие
        // ниже ширины уносит кнопку «Сохранить» за край окна.
        Width = Math.Min(editor.DialogWidth, SystemParameters.WorkArea.Width - 16);
        MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 16);

        editor.SubmitRequested += () => OnSave(this, new RoutedEventArgs());

        // Пока идёт сохранение, окно не закрывается.
        Closing += (_, e) => e.Cancel |= _editor.IsSaving;
        Closed += (_, _) => _closed = true;

        // Короткая форма помещается в MaxHeight целиком, и панель прокрутки
        // включённая безусловно оставляла пустую дорожку полосы справа.
        Loaded += (_, _) =>
        {
            ScrollPlainForm();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FocusFirstField);
        };
    }

    /// <summary>
    /// Форма без таблиц показывает полосу прокрутки, только когда не помещается.
    /// </summary>
    private void ScrollPlainForm()
    {
        if (!HasList(Scroller))
        {
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
    }

    /// <summary>
    /// Есть ли в форме таблица или список — у них свои полосы прокрутки.
    /// </summary>
    private static bool HasList(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is DataGrid or ListBox || HasList(child))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Курсор сразу в первом поле ввода; если такого нет — на первый
    /// элемент окна.
    /// </summary>
    private void FocusFirstField()
    {
        if (FirstInput(this) is { } target)
        {
            Keyboard.Focus(target);
        }
        else
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    private static IInputElement? FirstInput(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is UIElement { IsVisible: true, IsEnabled: true } element &&
                child is TextBox { IsReadOnly: false } or ComboBox or DatePicker or PasswordBox)
            {
                return element;
            }

            // Внутрь таблиц и списков не заходим.
            if (child is not DataGrid and not System.Windows.Controls.Primitives.Selector &&
                FirstInput(child) is { } inner)
            {
                return inner;
            }
        }
        return null;
    }

    // Редактор открывается над активным окном приложения.
    public static bool Open(EditorViewModel editor)
        => DocumentWindow.Over(new EditDialog(editor)).ShowDialog() == true;

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_editor.IsSaving)
        {
            return;
        }
        var typedIn = System.Windows.Input.Keyboard.FocusedElement;

        // Надпись о сохранении появляется, только если оно затянулось.
        var slow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        slow.Tick += (_, _) =>
        {
            slow.Stop();
            SavingNote.Visibility = Visibility.Visible;
        };
        slow.Start();

        bool saved;
        try
        {
            saved = await _editor.TrySaveAsync();
        }
        finally
        {
            slow.Stop();
            SavingNote.Visibility = Visibility.Collapsed;
        }

        // У закрытого окна DialogResult бросил бы InvalidOperationException.
        if (_closed)
        {
            return;
        }

        if (saved)
        {
            DialogResult = true;
            return;
        }

        // Фокус с поля не должен теряться на ошибке: иначе следующий ввод уходит
        // на основное окно и оператор печатает вслепую.
        if (typedIn is System.Windows.UIElement { IsVisible: true } element)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => System.Windows.Input.Keyboard.Focus(element));
        }
    }
}
