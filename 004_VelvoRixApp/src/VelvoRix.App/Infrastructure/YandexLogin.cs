/*
 * Runs a device-code login in a modal window that shows the page address and user code. While the
 * window is open, a loop started on Loaded waits code.Interval and then polls the OAuth service,
 * until tokens arrive, the window closes or a service error stops it. An expired code is replaced
 * through the newCode callback and shown in place of the old one. Closing the window cancels a
 * shared token source, which ends the loop, and Show returns whatever result was set by then.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using VelvoRix.Services;
using VelvoRix.Services.Cloud;

namespace VelvoRix.App.Infrastructure;

/// <summary>Вход в Яндекс по коду: одно окно, в котором человек подтверждает доступ программы к Диску.</summary>
public static class YandexLogin
{
    /// <summary>Показывает код, ждёт, пока Яндекс подтвердит, и возвращает разрешение на Диск.
    /// <c>null</c> — окно закрыли, не дождавшись разрешения.</summary>
    public static YandexTokens? Show(YandexOAuth oauth, YandexLoginCode code, Func<Task<YandexLoginCode>> newCode)
    {
        // With no owner, the window centres on screen and gets a taskbar button; with an owner, it
        // centres on that window.
        var owner = Dialogs.Owner();
        var window = new Window
        {
            Title = "Вход в Яндекс",
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            MinWidth = 440,
            MaxWidth = 560
        };
        window.SetResourceReference(Window.BackgroundProperty, "SurfaceBrush");
        window.SetResourceReference(Window.ForegroundProperty, "TextFillColorPrimaryBrush");

        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };

        panel.Children.Add(new TextBlock
        {
            Text = "1. Откройте страницу Яндекса — кнопкой ниже\n    или на телефоне: " + code.Url.Replace("https://", "") + "\n" +
                   "2. Введите код:",
            TextWrapping = TextWrapping.Wrap
        });

        var codeText = new TextBlock
        {
            Text = code.UserCode,
            FontSize = 34,
            FontWeight = FontWeights.Normal,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"),
            Margin = new Thickness(0, 10, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(codeText);

        panel.Children.Add(new TextBlock
        {
            Text = "3. Разрешите «АвтоПост» доступ к папке приложения на Диске — это окно закроется само.",
            TextWrapping = TextWrapping.Wrap
        });

        var status = new TextBlock
        {
            Text = $"Ждём подтверждения… Код действует до {code.ExpiresAt:HH:mm}.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };
        status.SetResourceReference(FrameworkElement.StyleProperty, "Muted");
        panel.Children.Add(status);

        var confirm = new Button
        {
            Content = "Открыть страницу Яндекса",
            MinWidth = 110,
            IsDefault = true
        };
        confirm.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        confirm.Click += (_, _) =>
        {
            // Clipboard errors are swallowed, so the page still opens in the default browser
            // through shell execute.
            try { Clipboard.SetText(code.UserCode); } catch { }
            Process.Start(new ProcessStartInfo(code.Url) { UseShellExecute = true });
        };

        var cancel = new Button { Content = "Отмена", MinWidth = 110, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        cancel.Click += (_, _) => window.Close();

        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        bar.Children.Add(confirm);
        bar.Children.Add(cancel);

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = bar
        };
        footer.SetResourceReference(Border.BackgroundProperty, "PageBackgroundBrush");
        footer.SetResourceReference(Border.BorderBrushProperty, "SurfaceBorderBrush");

        var layout = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        layout.Children.Add(panel);
        window.Content = layout;

        YandexTokens? result = null;
        // Disposed when Show returns, after ShowDialog. Closed cancels it, which interrupts both
        // the delay and a poll in progress.
        using var stop = new CancellationTokenSource();
        window.Closed += (_, _) => stop.Cancel();

        // Runs on the UI thread between awaits, so it updates the text blocks directly. Each pass
        // waits one interval before polling, so the first poll comes one interval after the window
        // loads.
        window.Loaded += async (_, _) =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(code.Interval, stop.Token);

                    // Expiry is compared with the local clock before polling, so an expired code
                    // is never polled.
                    if (DateTime.Now > code.ExpiresAt)
                    {
                        code = await newCode();
                        codeText.Text = code.UserCode;
                        status.Text = $"Прежний код устарел — вот новый. Действует до {code.ExpiresAt:HH:mm}.";
                        continue;
                    }

                    // A null result means the code is not confirmed yet, and the loop goes on.
                    var tokens = await oauth.PollAsync(code, stop.Token);
                    if (tokens is not null)
                    {
                        // The result is set before Close, so it is in place when ShowDialog
                        // returns.
                        result = tokens;
                        window.Close();
                        break;
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // Only cancellation from closing the window lands here. A
                    // TaskCanceledException without it, such as a request timeout, falls through
                    // to the retry branch below.
                    break;
                }
                catch (ServiceException ex)
                {
                    // A service error stops polling but leaves the window open with the message;
                    // closing it then returns null.
                    status.Text = ex.Message;
                    break;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    // A network failure only updates the status text; the loop retries after the
                    // next interval.
                    status.Text = "Нет связи с Яндексом — пробуем снова…";
                }
            }
        };

        window.ShowDialog();
        // Null unless a poll returned tokens before the window closed.
        return result;
    }
}
