using System.Windows;
using System.Windows.Input;
using VelvoRix.App.ViewModels;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.Views;

/// <summary>
/// Отдельное системное окно под панель истории. Закрывается и по Esc.
/// </summary>
public partial class CarHistoryWindow : Window
{
    private CarHistoryWindow(CarHistoryPanel panel)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => AppTheme.HideCaptionTitle(this);
        DataContext = panel;
        var work = SystemParameters.WorkArea;
        Width = Math.Min(Width, work.Width - 16);
        Height = Math.Min(Height, work.Height - 16);

        // Панель сама может попросить закрыть окно; после закрытия отписываемся,
        // чтобы панель не держала окно.
        Action close = Close;
        panel.WindowCloseRequested += close;
        Closed += (_, _) => panel.WindowCloseRequested -= close;

        // Esc закрывает окно.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>Окно над активным окном приложения.</summary>
    internal static CarHistoryWindow Make(CarHistoryPanel panel) => DocumentWindow.Over(new CarHistoryWindow(panel));

    public static void Open(CarHistoryPanel panel) => Make(panel).ShowDialog();
}
