/*
 * Shows a modal error window for an ErrorReport and returns whether the user chose to send it. Ask
 * moves itself onto the UI dispatcher, builds the window through Create with a callback that sets
 * a local flag, plays the system error sound and blocks in ShowDialog until the window closes. The
 * flag is then the answer. Create builds the whole layout in code: an icon beside the lead text,
 * the question, a privacy note, a link that toggles a read-only box with the report text, and a
 * footer with the two buttons. When sudden is true, the send button is neither the default button
 * nor focused at load, so Enter does not press it.
 */
using System.Security;
using VelvoRix.Services.Errors;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Error dialog that asks whether to send the report to the developer.
/// «Отправить» runs the caller's action and closes the window, «Не отправлять»
/// just closes it. The report text can be opened under a link, and Ctrl+C copies
/// the message together with the report.
/// </summary>
public static class ErrorReportDialog
{
    /// <summary>
    /// Returns true only when the send button was pressed, or Yes was chosen in the fallback
    /// message box. With no running Application it returns false and shows nothing.
    /// </summary>
    public static bool Ask(string lead, ErrorReport report, bool sudden = false)
    {
        var app = System.Windows.Application.Current;
        if (app is null) return false;
        // WPF windows must be created and shown on the dispatcher's thread. From any other thread,
        // the same call is re-run synchronously there through Invoke, and that thread's answer is
        // returned.
        if (!app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() => Ask(lead, report, sudden));

        // Only the onSend callback sets this flag. Closing by the cancel button, Esc or the title
        // bar leaves it false.
        var send = false;
        var window = Create(lead, report, () => send = true, sudden);
        System.Media.SystemSounds.Hand.Play();
        try
        {
            // The send click runs onSend before Close, so the flag is already set when ShowDialog
            // returns.
            window.ShowDialog();
        }
        catch (InvalidOperationException)
        {
            // the window cannot be shown modally here: fall back to a message box
            return System.Windows.MessageBox.Show(
                lead + "\n\nОтправить отчёт разработчику? Данных клиентов в нём нет.",
                "АвтоПост",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Error,
                System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
        }
        return send;
    }

    /// <summary>
    /// The window itself, separated from <see cref="Ask"/> so it can be built
    /// and examined without queueing a send. <paramref name="onSend"/> runs once
    /// when the user presses «Отправить».
    /// </summary>
    public static System.Windows.Window Create(string lead, ErrorReport report, Action onSend, bool sudden = false)
    {
        // The owner is looked up only when an Application exists. Without an owner, the window
        // centers on the screen and gets its own taskbar entry.
        var owner = System.Windows.Application.Current is null ? null : VelvoRix.App.Infrastructure.Dialogs.Owner();
        var window = new System.Windows.Window
        {
            Title = "АвтоПост",
            Owner = owner,
            WindowStartupLocation = owner is null
                ? System.Windows.WindowStartupLocation.CenterScreen
                : System.Windows.WindowStartupLocation.CenterOwner,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            // Without an owner the dialog needs its own taskbar entry
            ShowInTaskbar = owner is null,
            MinWidth = 420, MaxWidth = 720
        };
        // Resource references, not fixed brushes, so the window takes whatever the current theme
        // dictionaries supply under these keys.
        window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SurfaceBrush");
        window.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");

        // The report is rendered to text once. The same string fills the preview box and the
        // Ctrl+C clipboard copy.
        var text = report.ToText();

        // The report text, hidden until the link is clicked
        var preview = new System.Windows.Controls.TextBox
        {
            Text = text,
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 13, TextWrapping = System.Windows.TextWrapping.NoWrap, Width = 600, Height = 260,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Visibility = System.Windows.Visibility.Collapsed
        };
        // The link holds a single Run. The click handler casts FirstInline back to Run to swap the
        // caption, so the link's content must stay one Run.
        var show = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Посмотреть отчёт"));
        show.Click += (_, _) =>
        {
            // Collapsed counts as hidden. The first click shows the box and switches the caption
            // to the hide text, and the next click reverses both.
            var hidden = preview.Visibility != System.Windows.Visibility.Visible;
            preview.Visibility = hidden ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ((System.Windows.Documents.Run)show.Inlines.FirstInline!).Text = hidden ? "Скрыть отчёт" : "Посмотреть отчёт";
        };

        var privacy = new System.Windows.Controls.TextBlock
        {
            Text = "В отчёте — что за ошибка и где в программе она случилась, версия программы и Windows, номер установки. " +
                "Данных клиентов, машин, нарядов и денег в нём нет: телефоны, почта, госномера, ИНН и имена из текста ошибки " +
                "заменены на «***». Нет интернета — отчёт уйдёт позже сам.",
            TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 600, FontSize = 13,
            Margin = new System.Windows.Thickness(0, 6, 0, 0)
        };
        privacy.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedTextBrush");
        var content = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = lead,
            TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 600
        });
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Отправить отчёт разработчику?",
            FontWeight = System.Windows.FontWeights.Normal, Margin = new System.Windows.Thickness(0, 14, 0, 0)
        });
        content.Children.Add(privacy);
        // A Hyperlink is an inline element, so it is wrapped in a TextBlock before it goes into
        // the StackPanel.
        content.Children.Add(new System.Windows.Controls.TextBlock(show) { Margin = new System.Windows.Thickness(0, 8, 0, 0) });
        content.Children.Add(preview);
        // The second font family is a fallback for when the first is not installed.
        var icon = new System.Windows.Controls.TextBlock
        {
            Text = "\uEA39", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 24, Margin = new System.Windows.Thickness(0, 0, 16, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorBrush");

        var body = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(24, 22, 24, 22) };
        // The icon docks left, and content, added last, fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
        body.Children.Add(icon);
        body.Children.Add(content);

        // IsDefault lets Enter press this button anywhere in the window, but only when sudden is
        // false.
        var sendButton = new System.Windows.Controls.Button
        {
            Content = "Отправить", MinWidth = 110, IsDefault = !sudden
        };
        sendButton.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "AccentButtonStyle");
        sendButton.Click += (_, _) =>
        {
            onSend();
            window.Close();
        };
        // IsCancel lets Esc press this button. Its click closes the window without calling onSend,
        // so Ask returns false.
        var cancelButton = new System.Windows.Controls.Button
        {
            Content = "Не отправлять", MinWidth = 110, IsCancel = true,
            Margin = new System.Windows.Thickness(8, 0, 0, 0)
        };
        cancelButton.Click += (_, _) => window.Close();

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        buttons.Children.Add(sendButton);
        buttons.Children.Add(cancelButton);
        var footer = new System.Windows.Controls.Border
        {
            BorderThickness = new System.Windows.Thickness(0, 1, 0, 0),
            Padding = new System.Windows.Thickness(24, 14, 24, 14),
            Child = buttons
        };
        footer.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PageBackgroundBrush");
        footer.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "SurfaceBorderBrush");
        // DockPanel docks children in the order they are added. The footer goes in first and
        // claims the bottom strip, and the body, added last, fills what is left above it.
        var root = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        window.Content = root;

        // Ctrl+C copies the message together with the report, unless the report box itself has the focus
        window.PreviewKeyDown += (_, e) =>
        {
            // Only plain Ctrl+C is caught, not Ctrl+Shift+C. While focus is inside the preview
            // box, the box's own copy of its selection runs instead.
            if (e.Key == System.Windows.Input.Key.C &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
                !preview.IsKeyboardFocusWithin)
            {
                // A clipboard failure is ignored, but the key is still marked handled.
                try { System.Windows.Clipboard.SetText(lead + "\n\n" + text); }
                catch (Exception) { }
                e.Handled = true;
            }
        };
        // Unless the error came suddenly, the send button takes the focus: Enter sends, Esc closes
        if (!sudden)
            window.Loaded += (_, _) => sendButton.Focus();
        // The window is returned unshown. Ask calls ShowDialog, and other callers can inspect it
        // without any send being queued.
        return window;
    }
}
