using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using VelvoRix.App.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace VelvoRix.App.Views;

/// <summary>
/// The help inside the program: the pages from <c>Help/</c> next to the program, served through
/// <c>https://help.velvorix/</c>, with the program's theme and the requested section.
/// WebView2 is the help engine; without it the window closes and the help opens the same pages
/// in the browser.
/// </summary>
public partial class HelpWindow : Window
{
    private const string Host = "help.velvorix";
    /// <summary>
    /// One help window at a time; Open reuses it, and Closed clears it so the next Open builds a
    /// new one.
    /// </summary>
    private static HelpWindow? _instance;
    /// <summary>
    /// Set only once WebView2 is ready. Before that, Show just records the topic, and StartAsync
    /// navigates to the latest one.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// A thread-modal loop can leave this window disabled, so that it no longer answers the mouse
    /// and the keyboard; the window is enabled again after such a loop starts.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint window, bool enable);

    private string _topic = HelpTopics.Start.Id;

    private HelpWindow()
    {
        InitializeComponent();
        // The work area is the ceiling: on a small screen the window does not spill over it.
        var area = SystemParameters.WorkArea;
        // 16 px margin inside the work area, e.g. a 1366-wide area caps a wider design width at
        // 1350.
        Width = Math.Min(Width, area.Width - 16);
        Height = Math.Min(Height, area.Height - 16);
        System.Windows.Interop.ComponentDispatcher.EnterThreadModal += OnThreadModal;
        // The static event would otherwise keep a closed window referenced and keep calling it.
        Closed += (_, _) => System.Windows.Interop.ComponentDispatcher.EnterThreadModal -= OnThreadModal;
    }

    private void OnThreadModal(object? sender, EventArgs e)
    {
        // Deferred until the modal loop pumps input.
        Dispatcher.BeginInvoke(Unblock, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Unblock()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // No handle yet means the window was never shown, so there is nothing to enable.
        if (handle != nint.Zero) EnableWindow(handle, true);
    }

    /// <summary>The <c>Help</c> folder next to the program.</summary>
    private static string Folder => Path.Combine(AppContext.BaseDirectory, "Help");

    /// <summary>Opens the help on a section, or turns the page of the open one.</summary>
    public static void Open(string topic)
    {
        if (_instance is { } open)
        {
            open.Show(topic);
            return;
        }

        _instance = new HelpWindow();
        _instance.Closed += (_, _) => _instance = null;
        _instance._topic = topic;
        _instance.Show();
        // Not awaited; StartAsync catches only the WebView2-missing cases itself.
        _instance.StartAsync();
    }

    private void Show(string topic)
    {
        _topic = topic;
        // The window may still be disabled from an earlier modal loop.
        Unblock();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (_ready) Browser.CoreWebView2.Navigate(Url(topic));
    }

    /// <summary>
    /// Theme is read at each navigation, so reopening follows the current theme; the topic travels
    /// in the fragment, e.g. "...index.html?theme=dark&amp;brand=…#topic".
    /// </summary>
    private static string Url(string topic) =>
        $"https://{Host}/index.html?theme={(AppTheme.IsDark ? "dark" : "light")}&{BrandQuery}#{topic}";

    /// <summary>The product name and slogan shown by the help page.</summary>
    private static string BrandQuery => "brand=" + Uri.EscapeDataString("АвтоПост")
        + "&slogan=" + Uri.EscapeDataString("Контроль на каждом этапе");

    private async Task StartAsync()
    {
        try
        {
            // Profile next to the data: the runtime must not scatter a folder next to the program.
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelvoRix.Help");
            // Null means the installed runtime is used; the profile folder holds its user data.
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await Browser.EnsureCoreWebView2Async(environment);

            var core = Browser.CoreWebView2;
            // Maps the virtual host onto the local Help folder so pages load over https rather
            // than file paths.
            core.SetVirtualHostNameToFolderMapping(Host, Folder, CoreWebView2HostResourceAccessKind.Allow);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // "Пройти обучение" inside the page — the only way back into the running program from the help.
            core.WebMessageReceived += (_, e) =>
            {
                if (e.TryGetWebMessageAsString() == "tour") AppTour.Request();
            };
            // A link out of the page leaves in the BROWSER, not inside the help window.
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };
            core.NavigationCompleted += (_, _) => Loading.Visibility = Visibility.Collapsed;
            // Set before navigating so Show calls from now on navigate themselves.
            _ready = true;
            core.Navigate(Url(_topic));
        }
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                                       or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // No WebView2 runtime — the system has none; show the same pages in the browser.
            Log.Warning(ex, "WebView2 is not available — the help opens in the browser");
            // Closing clears _instance, so a later Open tries WebView2 again.
            Close();
            // The browser fallback opens the file directly, carrying only the brand query, with no
            // theme or topic.
            OpenOutside(new Uri(Path.Combine(Folder, "index.html")).AbsoluteUri + "?" + BrandQuery);
        }
    }

    private static void OpenOutside(string uri)
    {
        // UseShellExecute is needed for a URL or file path to open in the default handler.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {Uri}", uri);
            // A failure ends in a message to the user; nothing is thrown back to the caller.
            Dialogs.Warning("Не удалось открыть справку. Файлы справки — в папке программы, «Help\\index.html».");
        }
    }
}
