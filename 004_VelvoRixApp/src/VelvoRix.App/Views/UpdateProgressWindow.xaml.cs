using System.Windows;

namespace VelvoRix.App.Views;

/// <summary>
/// Маленькое окно с полоской прогресса на время обновления приложения.
/// </summary>
public partial class UpdateProgressWindow : Window
{
    private UpdateProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Показывает окно; владельцем становится переданное окно или главное,
    /// если оно видно.
    /// </summary>
    public static UpdateProgressWindow Open(Window? owner = null)
    {
        var window = new UpdateProgressWindow();
        var main = owner ?? Application.Current.MainWindow;
        // A hidden owner is skipped, so the window opens on its own.
        if (main != null && main.IsVisible)
            window.Owner = main;
        window.Show();
        return window;
    }

    /// <summary>
    /// Заполняет полоску до конца и показывает заголовок с пояснением.
    /// </summary>
    public void Note(string heading, string detail) => Dispatcher.BeginInvoke(() =>
    {
        // Can be called from any thread because the update is queued to the window's dispatcher.
        Bar.Value = 100;
        Heading.Text = heading;
        Detail.Text = detail;
    });

    /// <summary>Ход скачивания новой версии в процентах.</summary>
    public void Report(int percent) => Dispatcher.BeginInvoke(() =>
    {
        Bar.Value = percent;
        // At 100 % the download is finished, so the heading switches from the download text to the
        // update step.
        Heading.Text = percent >= 100
            ? "Обновляю…"
            : $"Скачиваю обновление… {percent} %";
    });
}
