using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using VelvoRix.App.Views;
using VelvoRix.Services;
using Settings = VelvoRix.Services.SettingsService;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Светлая и тёмная темы: словарь палитры (Themes/Palette.*.xaml)
/// подменяется в ресурсах приложения.
/// </summary>
public static class AppTheme
{
    private const string LightPalette = "pack://application:,,,/VelvoRix;component/Themes/Palette.Light.xaml";
    private const string DarkPalette = "pack://application:,,,/VelvoRix;component/Themes/Palette.Dark.xaml";

    private static bool _applied;               // палитра подмешана в app.Resources
    private static bool _followsWindows;
    private static bool _textModeHooked;

    // текст от этого размера — насыщенность Medium
    public const double LargeTextFrom = 20.0;

    /// <summary>Загрузить сохранённый выбор и следить за системной темой.</summary>
    public static async Task LoadAsync(Settings settings)
    {
        var stored = await settings.GetAsync(Key);
        // A missing or unparseable stored value falls back to System.
        Apply(Enum.TryParse(stored, out ThemeChoice choice) ? choice : ThemeChoice.System);

        // A repeated call re-applies the stored choice but never subscribes a second handler.
        if (_followsWindows)
            return;
        _followsWindows = true;

        // Windows переключила свою тему — реагируем, пока выбор «как у Windows»
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (Choice != ThemeChoice.System
                || e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color))
                return;
            // UserPreferenceChanged may arrive off the UI thread, so Apply is marshalled to the
            // dispatcher. Without an Application the change is dropped.
            Application.Current?.Dispatcher.BeginInvoke(() => Apply(ThemeChoice.System));
        };
    }

    /// <summary>Применить выбор и запомнить на будущее.</summary>
    public static async Task SetAsync(Settings settings, ThemeChoice choice)
    {
        await settings.SetAsync(Key, choice.ToString());
        Apply(choice);
    }

    /// <summary>Выбранный режим (для отметки в меню); сменился — Changed.</summary>
    public static ThemeChoice Choice { get; private set; }

    public static bool IsDark { get; private set; }

    /// <summary>Тема сменилась (палитра уже подменена).</summary>
    public static event Action? Changed;

    // выбор хранится в настройках под этим ключом
    private const string Key = "Ui.Theme";

    /// <summary>
    /// Применить выбор: режим WPF, словарь палитры, стиль строк таблиц,
    /// текст и заголовки открытых окон.
    /// </summary>
    private static void Apply(ThemeChoice choice)
    {
        Choice = choice;
        // Choice is stored even when the darkness is unchanged. In that case the early return
        // skips Changed, so the menu mark only refreshes if something else reads Choice.
        var dark = choice is ThemeChoice.Dark || (choice is ThemeChoice.System && WindowsAppsAreDark());
        if (_applied && dark == IsDark)
            return;
        _applied = true;
        IsDark = dark;

        var app = Application.Current;
        if (app is null)
            return;

        app.ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;

        var merged = app.Resources.MergedDictionaries;
        var palette = new ResourceDictionary { Source = new Uri(dark ? DarkPalette : LightPalette, UriKind.Absolute) };
        // Only the first merged dictionary whose Source contains "Palette." is replaced. The new
        // palette goes last, where merged lookups take precedence.
        var swap = merged.ToList().FindIndex(d => d.Source?.OriginalString.Contains("Palette.") == true);
        if (swap >= 0)
            merged.RemoveAt(swap);
        merged.Add(palette);

        // Runs after the palette swap so a row style referenced from the new palette is the one
        // exposed.
        ExposeRowStyle(app);

        // Class handlers are registered once for the app's lifetime and cover windows and
        // TextBlocks loaded after this point.
        if (!_textModeHooked)
        {
            _textModeHooked = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => ApplyTextMode((Window)sender)));
            EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(KeepLargeTextMedium));
        }

        foreach (Window window in app.Windows) // уже открытые окна
            ApplyTextMode(window);

        Changed?.Invoke();
    }

    private static void ApplyTextMode(Window window)
    {
        ApplyText(window);
        ApplyCaption(window);
    }

    private static void ApplyText(Window window)
    {
        if (TextOptions.GetTextFormattingMode(window) != TextFormattingMode.Ideal)
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
        var weight = IsDark ? FontWeights.Medium : FontWeights.SemiBold;
        if (window.FontWeight != weight)
            window.FontWeight = weight;     // Control.FontWeight — Inherited
    }

    /// <summary>
    /// Для окна до первого показа: текст — сразу, заголовок — как только появится нативное окно.
    /// </summary>
    public static void Prepare(Window window)
    {
        ApplyText(window);
        // The handle is non-zero only after SourceInitialized, and DWM colours need it. Text
        // settings do not.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            ApplyCaption(window);
        else
            window.SourceInitialized += (_, _) => ApplyCaption(window);
    }

    /// <summary>
    /// Крупный текст без явно заданной насыщенности — Medium.
    /// </summary>
    private static void KeepLargeTextMedium(object sender, RoutedEventArgs e)
    {
        // Checked once on Loaded, so a later FontSize change is not followed. Only a local
        // FontWeight blocks this: inherited or styled weights are overwritten.
        if (sender is TextBlock { FontSize: >= LargeTextFrom } tb
            && tb.ReadLocalValue(TextBlock.FontWeightProperty) == DependencyProperty.UnsetValue)
            tb.FontWeight = FontWeights.Medium;
    }

    /// <summary>
    /// Цвета заголовка, его текста и рамки окна (DWM) — из палитры.
    /// </summary>
    private static void ApplyCaption(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || Application.Current is not { } app)
            return;                         // нет нативного окна или приложения

        // у диалогов редактирования — свой цвет заголовка
        SetDwmColor(handle, DWMWA_CAPTION_COLOR,
            app.TryFindResource(window is EditDialog ? "DialogCaptionColor" : "WindowCaptionColor"));
        SetDwmColor(handle, DWMWA_TEXT_COLOR,
            app.TryFindResource("WindowCaptionTextColor"));
        SetDwmColor(handle, DWMWA_BORDER_COLOR,
            app.TryFindResource("WindowBorderColor"));
    }

    /// <summary>
    /// Скрыть текст и иконку в системном заголовке окна.
    /// </summary>
    public static void HideCaptionTitle(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
            return;
        var options = new WindowThemeOptions
        {
            Flags = WTNCA_NOCAPTION | WTNCA_NOICON,
            Mask = WTNCA_NOCAPTION | WTNCA_NOICON,
        };
        // Failures are swallowed and the result is ignored, so the caption text and icon may
        // simply stay.
        try { SetWindowThemeAttribute(handle, WTA_NONCLIENT, ref options, (uint)Marshal.SizeOf<WindowThemeOptions>()); }
        catch (Exception) { }
    }

    private static void SetDwmColor(nint handle, int attribute, object? resource)
    {
        if (resource is not Color c)
            return;
        // DWM expects COLORREF order 0x00BBGGRR, and alpha is dropped. Example: R=0x12, G=0x34,
        // B=0x56 gives 0x563412.
        int bgr = c.R | (c.G << 8) | (c.B << 16);
        // A rejected attribute leaves the system's default caption colours. The returned result is
        // ignored.
        try { DwmSetWindowAttribute(handle, attribute, ref bgr, sizeof(int)); }
        catch (Exception) { }
    }

    /// <summary>Ключ ресурса со стилем строки DataGrid текущей темы.</summary>
    public const string RowStyleKey = "ThemeDataGridRowStyle";

    /// <summary>
    /// Взять стиль строки из стиля DataGrid (или его базовых). Нет — стиль DataGridRow.
    /// </summary>
    private static void ExposeRowStyle(Application app)
    {
        // Walks from the implicit DataGrid style through BasedOn, so a RowStyle setter in a
        // derived style wins over its bases.
        for (var style = app.TryFindResource(typeof(DataGrid)) as Style;
             style is not null;
             style = style.BasedOn)
        {
            foreach (var setter in style.Setters.OfType<Setter>())
            {
                if (setter.Property != DataGrid.RowStyleProperty)
                    continue;
                // A dynamic reference is resolved only now; if that resource changes later, the
                // exposed style stays stale until the next Apply.
                if ((setter.Value as Style ?? (setter.Value as DynamicResourceExtension is { } dyn
                        ? app.TryFindResource(dyn.ResourceKey) as Style : null)) is { } rowStyle)
                {
                    app.Resources[RowStyleKey] = rowStyle;
                    return;
                }
            }
        }
        // The key is always set, falling back to an empty DataGridRow style, so lookups by
        // RowStyleKey always find a value.
        app.Resources[RowStyleKey] = app.TryFindResource(typeof(DataGridRow)) as Style
                                     ?? new Style(typeof(DataGridRow));
    }

    /// <summary>
    /// AppsUseLightTheme равен 1 — светлые приложения, 0 — тёмные.
    /// Иное значение, отсутствие ключа или ошибка чтения — светлая.
    /// </summary>
    private static bool WindowsAppsAreDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value that is not a DWORD counts as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // UxTheme WTA_OPTIONS
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowThemeOptions { public uint Flags; public uint Mask; }

    [DllImport("uxtheme.dll")]
    private static extern int SetWindowThemeAttribute(nint hwnd, int attribute, ref WindowThemeOptions options, uint size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    private const int WTA_NONCLIENT = 1;
    private const uint WTNCA_NOCAPTION = 0x1;
    private const uint WTNCA_NOICON = 0x2;
}
