using System.Windows;
using VelvoRix.PhoneLink;

namespace VelvoRix.App.Views;

/// <summary>
/// Плашка звонка с телефона приёмки. Первые две секунды звонок можно отменить,
/// затем номер уходит на телефон, и плашка показывает итог.
/// </summary>
public partial class CallToast : Window
{
    /// <summary>Сколько времени есть на отмену, пока номер ещё не передан на телефон.</summary>
    private static readonly TimeSpan CancelWindow = TimeSpan.FromSeconds(2);

    private static CallToast? _shown;

    private readonly CancellationTokenSource _cancel = new();

    private CallToast()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Показывает плашку и после паузы на отмену передаёт номер на телефон приёмки.
    /// </summary>
    public static async void Start(
        PhoneLinkServer server, string number, string name, Window? owner)
    {
        // Повторное нажатие закрывает прежнюю плашку и отменяет её звонок.
        _shown?.Close();

        var bar = new CallToast();
        _shown = bar;
        bar.Closed += (_, _) =>
        {
            bar._cancel.Cancel();
            if (ReferenceEquals(_shown, bar))
            {
                _shown = null;
            }
        };

        var who = string.IsNullOrWhiteSpace(name) ? number : $"{name}, {number}";
        bar.Heading.Text = "Звоню с телефона приёмки";
        bar.Detail.Text = who;

        if (owner is not null && owner.IsVisible)
        {
            bar.Owner = owner;
        }

        // Размер плашки известен только после загрузки — тогда и ставим её на место.
        bar.Loaded += (_, _) => bar.PlaceOver(owner);
        bar.Show();

        try
        {
            await Task.Delay(CancelWindow, bar._cancel.Token);
            bar.CancelButton.IsEnabled = false;
            bar.Heading.Text = "Передаю номер на телефон…";

            var result = await server.DialAsync(number, name, bar._cancel.Token);
            bar.Finish(result, number, who);
        }
        catch (OperationCanceledException)
        {
            // Плашку закрыли — звонок отменён вместе с ней.
        }
    }

    private async void Finish(DialResult result, string number, string who)
    {
        CancelButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Visible;

        var (headline, detail, fade) = result.Outcome switch
        {
            DialOutcome.Dialing => ("Телефон набирает номер", who, 4),

            DialOutcome.NoPhone => (
                "Телефон приёмки не привязан",
                "Настройки → «Телефон приёмки».", 10),

            DialOutcome.NotConnected => (
                "Телефон приёмки не на связи",
                $"Наберите вручную: {number}. " +
                "Проверьте, что телефон включён и в той же сети Wi-Fi.", 15),

            // Телефон на связи, но приложение не ответило — проверять нужно не Wi-Fi,
            // а само приложение на телефоне.
            DialOutcome.NoAnswer => (
                "Телефон не ответил",
                $"Наберите вручную: {number}. Проверьте, что приложение АвтоПост на телефоне открыто или работает в фоне.",
                15),

            _ => ("Телефон не смог позвонить", $"{result.Error} Наберите вручную: {number}.", 15)
        };

        Heading.Text = headline;
        Detail.Text = detail;

        // Итог уходит сам, но не сразу: его нужно успеть прочитать.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(fade), _cancel.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PlaceOver(Window? owner)
    {
        var area = owner is { WindowState: not WindowState.Maximized }
            ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
            : SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 72;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
