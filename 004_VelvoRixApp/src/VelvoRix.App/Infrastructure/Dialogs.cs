/*
 * Builds and shows modal message dialogs in code, each with its own buttons, a glyph icon, a
 * system sound and optional light markup, and returns the index of the button pressed. Every
 * public method goes through Show. Show moves to the UI thread if needed, builds the window, wires
 * up the keys and waits in ShowDialog. The markup is handled along two parallel paths: Formatted
 * and AddInlines build the visible text, while Plain gives the same text without markers for the
 * clipboard and for Fallback. Fallback is the MessageBox route used when there is no Application
 * or the window cannot be shown.
 */
using System.Media;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Диалоги в стиле Windows 11: свои кнопки со своими подписями, цветная иконка,
/// звук по смыслу. Если окно показать нельзя, остаётся обычный MessageBox, тот же по
/// подписям и смыслу. Ctrl+C копирует сообщение, PageUp/PageDown листают длинный текст.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Title of every custom window and of the MessageBox fallback.
    /// </summary>
    private const string Caption = "АвтоПост";

    /// <summary>
    /// With a single button, index 0 is the accent button and the Enter button, and, being the last
    /// one, the Escape button as well.
    /// </summary>
    public static void Info(string message) => Show(message, Kind.Info, ["ОК"]);

    public static void Warning(string message) => Show(message, Kind.Warning, ["ОК"]);

    public static void Error(string message) => Show(message, Kind.Error, ["ОК"]);

    /// <summary>Да/Нет, Enter выбирает «Нет».</summary>
    public static bool Confirm(string message, bool markdown = false) =>
        Show(message, Kind.Question, ["Да", "Нет"], main: 1, byEnter: 1, markdown: markdown) == 0;

    /// <summary>
    /// Выбор одного из нескольких ответов. Enter — первый ответ.
    /// </summary>
    public static int Choose(string message, params string[] answers) =>
        Show(message, Kind.Question, answers, byEnter: 0);

    /// <param name="main">Индекс главной (акцентной) кнопки, 0 — первая.</param>
    /// <param name="byEnter">На какую кнопку ставить Enter.</param>
    /// <param name="markdown">**жирнит** и ведущее «- » ставит точкой.</param>
    private static int Show(string message, Kind kind, string[] answers,
        int main = 0, int byEnter = 0, bool markdown = false)
    {
        // Computed once so that the clipboard copy and the fallback get the same marker-free text;
        // the visible content is built separately from the raw message.
        var plain = markdown ? Plain(message) : message;
        var app = Application.Current;
        // Without a WPF Application only the MessageBox route is possible.
        if (app is null)
            return Fallback(plain, kind, answers.Length);
        // The window must be created on the dispatcher thread, so the call repeats itself there
        // with the original arguments, and its result is passed back synchronously.
        if (!app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() => Show(message, kind, answers, main,
                byEnter, markdown));

        // Stays -1 unless a button's Click handler runs.
        var result = -1;
        var owner = Owner();
        // Without an owner the dialog is centred on the screen and gets its own taskbar button;
        // MaxHeight caps it at 85% of the work area, and longer text scrolls.
        var window = new Window
        {
            Title = Caption,
            Owner = owner,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            MinWidth = 380,
            MaxWidth = 620,
            MaxHeight = SystemParameters.WorkArea.Height * 0.85,
        };
        // Resource references rather than fixed brushes, so the colours are looked up from the
        // current theme resources.
        window.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        AppTheme.Prepare(window);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        Button? focused = null;
        // Escape presses the last button (IsCancel), Enter presses byEnter (IsDefault), and main
        // gets the accent style; these can be three different buttons.
        for (var i = 0; i < answers.Length; i++)
        {
            // Per-iteration copy for the closure; without it every Click handler would see the
            // final value of i.
            var index = i;
            var button = new Button
            {
                Content = answers[i],
                MinWidth = 110,
                Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0),
                IsDefault = i == byEnter,
                IsCancel = i == answers.Length - 1,
            };
            if (i == main)
                button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
            button.Click += (_, _) => { result = index; window.Close(); };
            if (i == byEnter)
                focused = button;
            buttons.Children.Add(button);
        }

        // The glyph is chosen by kind from the Fluent icon font, with the MDL2 font named as a
        // second family; Info takes the default branch.
        var icon = new TextBlock
        {
            Text = kind switch
            {
                Kind.Warning => "\uE7BA",
                Kind.Error => "\uEA39",
                Kind.Question => "\uE9CE",
                _ => "\uE946",
            },
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 24,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty,
            kind == Kind.Warning ? "WarningTextBrush"
            : kind == Kind.Error ? "ErrorBrush" : "AccentTextBrush");
        // Markup is applied only when asked for; otherwise asterisks and dashes are shown as
        // typed.
        var content = markdown
            ? (FrameworkElement)Formatted(message)
            : new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        // The 520-wide text column plus the icon and side margins stays inside the window's
        // MaxWidth of 620.
        content.MaxWidth = 520;
        content.VerticalAlignment = VerticalAlignment.Center;

        var row = new DockPanel { Margin = new Thickness(24, 22, 24, 22) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(content);
        // Only vertical scrolling is allowed, so the text wraps. The viewer is not focusable, so
        // focus stays on the buttons and paging goes through the window key handler below.
        var scroll = new ScrollViewer
        {
            Content = row,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = buttons,
        };
        footer.SetResourceReference(Border.BackgroundProperty, "PageBackgroundBrush");
        footer.SetResourceReference(Border.BorderBrushProperty, "SurfaceBorderBrush");
        // The footer is added first and docked to the bottom; the scroll viewer, added last, fills
        // the rest, so the buttons stay visible however long the text is.
        var panel = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        panel.Children.Add(scroll);
        window.Content = panel;
        window.PreviewKeyDown += (_, e) =>
        {
            // Only Ctrl with no other modifier copies the text; with Shift or Alt also held, the
            // key passes through.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                try { Clipboard.SetText(plain); }
                catch (Exception) { } // буфер занят другим приложением
                e.Handled = true;
            }
            else if ((e.Key is Key.PageDown or Key.PageUp)
                     && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (e.Key == Key.PageDown)
                    scroll.PageDown();
                else
                    scroll.PageUp();
                e.Handled = true;
            }
        };
        // Keyboard focus moves to the Enter button once the window has loaded.
        window.Loaded += (_, _) => focused?.Focus();
        // Played before ShowDialog, which blocks until the window closes.
        Sound(kind);
        try
        {
            window.ShowDialog();
        }
        catch (InvalidOperationException)
        {
            // Окно не получилось показать: тестовый запуск, процесс без экрана.
            return Fallback(plain, kind, answers.Length);
        }
        // Closing with the title-bar button leaves -1; Confirm then reads it as «Нет», because
        // only index 0 counts as «Да».
        return result;
    }

    /// <summary>Абзацы через пустую строку. Ведущее «- » ставит точку, **жирнит**.</summary>
    private static StackPanel Formatted(string message)
    {
        var panel = new StackPanel();
        var gap = false;
        var last = false;
        // Removing CR makes CRLF and LF text split the same way; trailing spaces are trimmed from
        // each line.
        foreach (var raw in message.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                // A blank line marks a gap only once something has been added, so leading blank
                // lines add no space, and several blank lines in a row still give one gap.
                gap = panel.Children.Count > 0;
                continue;
            }
            var point = line.StartsWith("- ");
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            AddInlines(text, point ? line[2..] : line);
            FrameworkElement row = text;
            if (point)
            {
                var bullet = new TextBlock { Text = "•", Width = 16 };
                var dock = new DockPanel();
                DockPanel.SetDock(bullet, Dock.Left);
                dock.Children.Add(bullet);
                dock.Children.Add(text);
                row = dock;
            }
            // Spacing is 10 after a blank line, 5 between consecutive bullets and 0 otherwise. For
            // "A\n\n- x\n- y", A gets 0, x gets 10 and y gets 5.
            row.Margin = new Thickness(0, gap ? 10 : point && last ? 5 : 0, 0, 0);
            panel.Children.Add(row);
            gap = false;
            last = point;
        }
        return panel;
    }

    /// <summary>
    /// Matches double asterisks around text that neither starts nor ends with whitespace; the lazy
    /// group takes the shortest span, so "**a** and **b**" gives two bold pieces, while "** a**"
    /// stays as typed.
    /// </summary>
    private static readonly Regex BoldMark = new(@"\*\*(?=\S)(.+?)(?<=\S)\*\*");

    private static void AddInlines(TextBlock text, string line)
    {
        var position = 0;
        // Text between matches and after the last match goes in as plain runs, and bold pieces go
        // in as Bold; the markers themselves are dropped.
        foreach (Match match in BoldMark.Matches(line))
        {
            if (match.Index > position)
                text.Inlines.Add(new Run(line[position..match.Index]));
            text.Inlines.Add(new Bold(new Run(match.Groups[1].Value)));
            position = match.Index + match.Length;
        }
        if (position < line.Length)
            text.Inlines.Add(new Run(line[position..]));
    }

    /// <summary>
    /// Plain-text counterpart of Formatted: a leading "- " becomes "• " and each bold span is
    /// replaced by its inner text; blank lines are kept.
    /// </summary>
    private static string Plain(string message) =>
        string.Join("\n", message.Replace("\r", "").Split('\n')
            .Select(line => BoldMark.Replace(line.StartsWith("- ")
                ? "• " + line[2..] : line, "$1")));

    private static void Sound(Kind kind)
    {
        switch (kind)
        {
            case Kind.Info:
                SystemSounds.Asterisk.Play();
                break;
            case Kind.Warning:
                SystemSounds.Exclamation.Play();
                break;
            case Kind.Error:
                SystemSounds.Hand.Play();
                break;
            default:
                SystemSounds.Question.Play();
                break;
        }
    }

    /// <summary>MessageBox того же смысла, когда своё окно показать нельзя.</summary>
    private static int Fallback(string message, Kind kind, int answers)
    {
        var icon = kind switch
        {
            Kind.Warning => MessageBoxImage.Warning,
            Kind.Error => MessageBoxImage.Error,
            Kind.Question => MessageBoxImage.Question,
            _ => MessageBoxImage.Information,
        };
        // Fewer than two answers gives an OK box, and the result is always 0.
        if (answers < 2)
        {
            MessageBox.Show(message, Caption, MessageBoxButton.OK, icon);
            return 0;
        }
        // Only Yes/No is available, with No as the default: Yes maps to 0 and anything else to the
        // last index, so with three answers the result is 0 or 2.
        return MessageBox.Show(message, Caption, MessageBoxButton.YesNo, icon, MessageBoxResult.No)
            == MessageBoxResult.Yes ? 0 : answers - 1;
    }

    /// <summary>
    /// Ведущее окно для своего диалога: активное, если оно видимое, иначе
    /// главное, если оно видимое; иначе первое из видимых окон. null —
    /// видимого окна нет, диалог встаёт по центру экрана.
    /// </summary>
    internal static Window? Owner()
    {
        // Active visible window first, then the visible main window, then any visible window.
        // Application.Current is not checked here; Show calls this only after its own null check.
        var window = Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible);
        window ??= Application.Current.MainWindow is { IsVisible: true } main ? main : null;
        return window
            ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
    }

    /// <summary>
    /// Selects the icon, its colour, the sound and the MessageBox image.
    /// </summary>
    private enum Kind { Info, Warning, Error, Question }
}
