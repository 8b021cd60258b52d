using System.Windows;
using System.Windows.Threading;
using VelvoRix.Services;
using Serilog;

namespace VelvoRix.App.Views;

/// <summary>
/// Ожидание, пока другой компьютер обновляет, восстанавливает или очищает базу на сервере.
/// Окно само закрывается, как только метка работ с базы снята.
/// </summary>
public partial class BaseBusyWindow : Window
{
    private readonly Func<Task<BaseCheck>> _recheck;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _checking;

    private BaseBusyWindow(BaseCheck check, Func<Task<BaseCheck>> recheck)
    {
        InitializeComponent();
        _recheck = recheck;
        Tell(check);
        _timer.Tick += async (_, _) => await CheckAsync();
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>Ждёт, пока база занята. true — работать дальше, false — человек закрыл программу.</summary>
    public static bool WaitWhile(BaseCheck check, Func<Task<BaseCheck>> recheck)
    {
        var window = new BaseBusyWindow(check, recheck);
        if (Application.Current.MainWindow is { IsVisible: true } main && main != window)
            window.Owner = main;
        return window.ShowDialog() == true;
    }

    private void Tell(BaseCheck check) =>
        Message.Text = $"Компьютер «{check.BusyBy}» сейчас {check.BusyWhat}. Программа продолжит работу, как только он закончит.";

    private async Task CheckAsync()
    {
        if (_checking) return;
        _checking = true;
        try
        {
            var check = await _recheck();
            if (!IsVisible) return; // closed while the base was asked
            if (check.BusyBy == null) DialogResult = true;
            else Tell(check);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The base was not checked while another PC works with it");
        }
        finally
        {
            _checking = false;
        }
    }
}
