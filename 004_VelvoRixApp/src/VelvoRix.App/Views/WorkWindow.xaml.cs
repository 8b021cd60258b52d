using System.Windows;

namespace VelvoRix.App.Views;

/// <summary>
/// Окно на время долгой работы: что делается и строка о текущем шаге.
/// Пока работа идёт, окно не закрывается.
/// </summary>
public partial class WorkWindow : Window
{
    private bool _done;

    private WorkWindow(string title)
    {
        InitializeComponent();
        Title = title;
        Heading.Text = title + "…";
        Closing += (_, e) => e.Cancel |= !_done;
    }

    /// <summary>Выполняет работу при открытом окне; ошибка работы уходит вызывающему.</summary>
    public static async Task RunAsync(string title, Func<IProgress<string>, Task> work)
    {
        var window = new WorkWindow(title);
        if (Application.Current.MainWindow is { IsVisible: true } main)
            window.Owner = main;
        window.Show();
        try
        {
            await work(new Progress<string>(text => window.Detail.Text = text));
        }
        finally
        {
            window._done = true;
            window.Close();
        }
    }
}
