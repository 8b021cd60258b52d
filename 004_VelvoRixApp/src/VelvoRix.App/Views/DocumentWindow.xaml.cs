using System.Windows;
using System.Windows.Controls;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

public partial class DocumentWindow : Window
{
    private DocumentWindow(DocumentViewModel document)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => AppTheme.HideCaptionTitle(this);
        DataContext = document;

        var work = SystemParameters.WorkArea;
        Width = Math.Min(document.WindowWidth, work.Width - 16);
        Height = Math.Min(document.WindowHeight, work.Height - 16);

        document.CloseRequested += Close;
        DocHelp.Topic = HelpTopics.For(document).Id;
        PageHotkeys.Attach(this, () => this, () => DocHelp.Topic);

        // Можно ли закрыть окно, решает сам документ.
        Closing += (_, e) => e.Cancel = !document.CanClose();
    }

    /// <summary>
    /// Показывает документ и возвращает, записаны ли в него данные. Изменение
    /// видно по <see cref="DocumentViewModel.Changed"/>, а не по
    /// <c>DialogResult</c>: тот одинаков у «Сохранить» и у крестика.
    /// </summary>
    public static bool Open(DocumentViewModel document)
    {
        Over(new DocumentWindow(document)).ShowDialog();
        return document.Changed;
    }

    /// <summary>
    /// Владелец — активное окно приложения, иначе главное. Без владельца
    /// окно встаёт по центру экрана и видно в панели задач.
    /// </summary>
    internal static T Over<T>(T dialog) where T : Window
    {
        AppTheme.Prepare(dialog);

        var owner = System.Windows.Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, dialog))
            ?? System.Windows.Application.Current.MainWindow;

        if (owner is { IsVisible: true } && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }
        return dialog;
    }

    private void OnActionMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button ||
            button.DataContext is not DocumentAction { Menu: { Count: > 0 } actions })
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var action in actions)
        {
            menu.Items.Add(new MenuItem { Header = action.Caption, Command = action.Command });
        }
        menu.IsOpen = true;
    }
}
