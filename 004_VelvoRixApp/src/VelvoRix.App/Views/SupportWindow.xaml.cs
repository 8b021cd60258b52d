/*
 * Keeps at most one support chat window open, tracked in a static field that is cleared on close.
 * After the first load, the view model refreshes every five seconds until the window closes, and
 * each added message scrolls the view to the end. Files reach the draft by paste or drag-and-drop,
 * and Ctrl+Enter sends it.
 */
using System.Windows;
using System.Windows.Input;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace VelvoRix.App.Views;

/// <summary>
/// Переписка с разработчиком прямо из приложения.
/// </summary>
public partial class SupportWindow : Window
{
    /// <summary>
    /// Set only by Open and cleared in Closed, so a second Open call brings this window to the
    /// front instead of creating another.
    /// </summary>
    private static SupportWindow? _open;

    private readonly SupportViewModel _model;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(5),
    };

    private SupportWindow(SupportViewModel model)
    {
        InitializeComponent();
        Title = "Поддержка — " + AppBrand.Name;
        DataContext = _model = model;

        // Background priority defers scrolling until layout has finished, so the newly added item
        // is included.
        model.Added += (_, _) => Dispatcher.BeginInvoke(
            () => Scroll.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Background);

        // Ctrl+V ловим ДО встроенного в поле: файл или картинку из буфера
        // встроенная вставка бы проглотила.
        CommandManager.AddPreviewExecutedHandler(DraftBox, OnPreviewPaste);

        _timer.Tick += async (_, _) => await model.RefreshAsync();

        Loaded += async (_, _) =>
        {
            DraftBox.Focus();
            await model.LoadAsync();
            // The timer starts only after the first load completes, so refreshes don't overlap the
            // initial load.
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            _open = null;
        };
    }

    /// <summary>Открывает окно (вдруг уже открыто — просто поднимает его).</summary>
    public static void Open()
    {
        if (_open is not null)
        {
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }

        _open = new SupportWindow(
            App.Services.GetRequiredService<SupportViewModel>());
        // The main window becomes the owner only while it is visible.
        if (Application.Current.MainWindow is { IsVisible: true } main && main != _open)
            _open.Owner = main;
        _open.Show();
    }

    // ------------------------------------------------------------------ вложение

    private void OnPreviewPaste(object sender, ExecutedRoutedEventArgs e)
    {
        // The preview handler sees every command executed on the box, so anything other than Paste
        // passes through unchanged.
        if (!ReferenceEquals(e.Command, ApplicationCommands.Paste))
            return;
        // If the view model doesn't take the clipboard contents, the box's own paste runs as
        // usual.
        if (_model.PasteFromClipboard())
            e.Handled = true;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            _model.AddFiles(paths);
            e.Handled = true;
        }
    }

    // ------------------------------------------------------------------ черновик

    private void OnDraftKey(object sender, KeyEventArgs e)
    {
        // Only Ctrl alone counts, so Ctrl+Shift+Enter is ignored. The key is marked handled even
        // when sending isn't possible, so no newline is inserted.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            if (_model.SendCommand.CanExecute(null))
                _model.SendCommand.Execute(null);
        }
    }
}
