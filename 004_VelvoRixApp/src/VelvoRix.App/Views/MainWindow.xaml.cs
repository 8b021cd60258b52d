/*
 * Code-behind for the main window that connects a MainViewModel to the page host, the side menu,
 * keyboard shortcuts and the window's lifetime. When the view model's current page changes, the
 * new page slides in from a direction set by its menu position. The menu switches between a wide
 * and a rail width with animated clips, and the choice is saved in settings. After loading,
 * sections and a blank order page are built in the background, but only while the system reports
 * no recent input. A guided tour is offered on first load or on request, and closing shuts the
 * application down unless a user switch is under way.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A dependency property with default false, so styles and bindings can react to the collapsed
    /// state; ApplyMenu is what sets it.
    /// </summary>
    public static readonly DependencyProperty MenuCollapsedProperty =
        DependencyProperty.Register(nameof(MenuCollapsed), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public bool MenuCollapsed
    {
        get => (bool)GetValue(MenuCollapsedProperty);
        set => SetValue(MenuCollapsedProperty, value);
    }

    /// <summary>
    /// Set just before Close during a user switch, so the Closing check, the shutdown in Closed and
    /// the post-load tour offer are all skipped.
    /// </summary>
    private bool _switchingUser;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Menu index of the last shown section, or -1 before any page or when no menu item is
    /// selected; compared with the new index to choose the slide direction.
    /// </summary>
    private int _section = -1;
    /// <summary>
    /// Last page handled; the identity check stops a repeated CurrentPage notification for the same
    /// page from animating again.
    /// </summary>
    private object? _shown;
    /// <summary>
    /// Null until a tour is first started; while it runs, QuietAsync holds background warming back.
    /// </summary>
    private AppTour? _tour;
    /// <summary>
    /// Set in Closed; it ends the QuietAsync polling loop, so background warming stops.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Win32 call that fills in the tick count of the last input event; Idle uses it.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>
    /// Must match the native LASTINPUTINFO layout: a 32-bit size followed by a 32-bit tick count,
    /// with Size filled in before the call.
    /// </summary>
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    // Page changes are animated, and the direction of the motion follows the
    // position of the new section in the menu relative to the previous one.
    // The first shown page comes in without motion.
    private void OnPageChanged()
    {
        var page = _viewModel.CurrentPage;
        if (page is null || ReferenceEquals(page, _shown)) return;
        var first = _shown is null;
        _shown = page;

        // Gives -1 when no menu item is selected.
        var index = NavList.SelectedItem is null ? -1 : NavList.Items.IndexOf(NavList.SelectedItem);
        // Direction example: previous section 2, new 5 gives 1; new 1 gives -1; a negative index
        // on either side gives 0. A new page in the same section with a valid index is not
        // animated.
        if (!first && (index != _section || index < 0))
            Motion.Enter(PageHost, index < 0 || _section < 0 ? 0 : index > _section ? 1 : -1);
        // Updated on the first page too, so the next change has a baseline.
        _section = index;
    }

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        AppTheme.Prepare(this);

        // The window is fitted into the work area of the screen and centred on it.
        var area = SystemParameters.WorkArea;
        // Example: work area 1366×728 with a 1400×800 window gives 1342×712, placed 12 px from the
        // left edge and 8 px from the top. A smaller window keeps its size and is only centred.
        Width = Math.Min(Width, area.Width - 24);
        Height = Math.Min(Height, area.Height - 16);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        // Manual keeps WPF from overriding the Left and Top computed above.
        WindowStartupLocation = WindowStartupLocation.Manual;
        DataContext = _viewModel = viewModel;
        // The setting is read per PC, and any value other than "1" leaves the menu wide.
        ApplyMenu(App.Services.GetRequiredService<VelvoRix.Services.SettingsService>().GetThisPc("Ui.MenuCollapsed") == "1");
        // SourceInitialized fires once the native window handle exists, which the caption change
        // needs.
        SourceInitialized += (_, _) => AppTheme.HideCaptionTitle(this);
        Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync();
            // The tour is offered only when no user switch has started, the window is still
            // visible and the view model reports it not done. Warming starts afterwards and waits
            // through QuietAsync while a tour runs.
            if (!_switchingUser && IsVisible && !await viewModel.TourDoneAsync()) await OfferTourAsync();
            WarmUpAsync();
        };
        // Navigation keys belong to PageHotkeys.
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown runs before the focused control sees the key, so these shortcuts work
            // even inside text boxes. Modifiers are compared exactly, so Ctrl+Alt+Shift+F12 does
            // not match.
            if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                UiWatchdog.TogglePanel(this);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                viewModel.ToggleFinder();
                e.Handled = true;
                return;
            }
            // Exact match: Ctrl+Shift+N does not create an order.
            if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
            {
                viewModel.NewOrder();
                e.Handled = true;
            }
        };
        // Counts are refreshed each time the window is activated, such as on return from another
        // window.
        Activated += async (_, _) => await viewModel.RefreshCountsAsync();

        // Page hotkeys and F1 help work on the page in view.
        PageHotkeys.Attach(this, () => PageHost.Shown, () => HelpTopic.Id);
        // Only CurrentPage changes drive the page animation.
        viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.CurrentPage)) OnPageChanged(); };
        // Static events; both are unsubscribed in Closed, so they do not keep the closed window
        // alive.
        AppTheme.Changed += OnThemeChanged;
        viewModel.PageDropped += PageHost.Remove;
        AppTour.Requested += StartTour;
        // The flag is set before Close, so the Closing and Closed handlers skip the order check
        // and the shutdown; the login window is shown after the close.
        viewModel.SwitchUserRequested += () =>
        {
            _switchingUser = true;
            Close();
            ((App)Application.Current).ShowLogin();
        };
        // A false answer from CanLeaveOrders cancels the close. A user switch bypasses this check.
        Closing += (_, e) => { if (!_switchingUser && !viewModel.CanLeaveOrders(!App.ForcedExit)) e.Cancel = true; };
        Closed += (_, _) =>
        {
            _closed = true;
            AppTheme.Changed -= OnThemeChanged;
            AppTour.Requested -= StartTour;
            viewModel.Stop();
            // With a user switch, the application stays running for the login window.
            if (!_switchingUser) Application.Current.Shutdown();
        };
    }

    // --- menu width --------------------------------------------------------

    private const double MenuWide = 216;
    private const double MenuRail = 72;
    /// <summary>
    /// Panel widths are 196 and 52, the column widths less 20 of padding.
    /// </summary>
    private const double PanelWide = MenuWide - 20;         // padding of the menu
    private const double PanelRail = MenuRail - 20;
    /// <summary>
    /// The inner content clip is this much narrower than the panel clip.
    /// </summary>
    private const double ContentInset = 8;                  // of the inner content
    /// <summary>
    /// Blocks a second toggle while the animation is running.
    /// </summary>
    private bool _menuMoving;

    private void ApplyMenu(bool collapsed)
    {
        // Applies a state at once with no motion; used at startup, without animation, and at the
        // end of an animated toggle.
        MenuCollapsed = collapsed;
        MenuColumn.Width = new GridLength(collapsed ? MenuRail : MenuWide);
        MenuPanel.Width = collapsed ? PanelRail : PanelWide;

        // Hidden keeps the texts' layout space, while the two footer variants are swapped with
        // Collapsed.
        BrandText.Visibility = OrgText.Visibility = MenuToggleText.Visibility
            = MenuSearchText.Visibility = MenuSearchKey.Visibility = collapsed ? Visibility.Hidden : Visibility.Visible;
        FooterWide.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        FooterRail.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;

        MenuToggleIcon.Text = collapsed ? "\uE8A0" : "\uE89F";
    }

    private async void OnToggleMenu(object sender, RoutedEventArgs e) => await ToggleMenuAsync();

    /// <summary>
    /// Does nothing if the DataContext is not a MainViewModel.
    /// </summary>
    private void OnSearch(object sender, RoutedEventArgs e)
        => (DataContext as MainViewModel)?.ToggleFinder();

    // During the motion the menu keeps its wide content while its clip
    // animates to the new width and the page slides along; the final state
    // is applied once the motion ends.
    public async Task ToggleMenuAsync()
    {
        if (_menuMoving) return;
        var collapse = !MenuCollapsed;
        _ = SaveMenuAsync(collapse);      // the preference is not worth blocking on
        // With motion off or the window hidden, the final state is applied directly.
        if (!Motion.On || !IsVisible) { ApplyMenu(collapse); return; }

        _menuMoving = true;
        // Collapsing animates the panel clip from 196 to 52; expanding goes from 52 to 196.
        var from = collapse ? PanelWide : PanelRail;
        var to = collapse ? PanelRail : PanelWide;
        // The shift is ±144. On collapse the column narrows at once and the page would jump 144 px
        // left, so it starts offset +144 and slides to 0; on expand it starts at -144.
        var pageShift = collapse ? MenuWide - MenuRail : -(MenuWide - MenuRail);

        // The column takes its final width at once; the clips and the page
        // offset are animated, with the page cached as a bitmap meanwhile.
        ApplyMenu(false);
        // ApplyMenu(false) shows the wide content even when collapsing, and the column is then
        // given its final width directly.
        MenuColumn.Width = new GridLength(collapse ? MenuRail : MenuWide);

        // Corner radii are 22 for the panel and 12 for the content, whose clip is ContentInset
        // narrower.
        var panelClip = new RectangleGeometry(new Rect(0, 0, from, MenuPanel.ActualHeight), 22, 22);
        var contentClip = new RectangleGeometry(new Rect(0, 0, from - ContentInset, MenuPanel.ActualHeight), 12, 12);
        MenuPanel.Clip = panelClip;
        MenuContent.Clip = contentClip;
        var shift = new TranslateTransform(pageShift, 0);
        PageArea.RenderTransform = shift;
        // Forces layout so the new column width and ActualHeight apply before caching and
        // animating.
        Root.UpdateLayout();
        // The page is rendered to a bitmap once and moved as an image during the slide.
        PageArea.CacheMode = new BitmapCache();

        var finished = new TaskCompletionSource();
        var pageMove = new DoubleAnimation(pageShift, 0, Motion.QuickDuration) { EasingFunction = Motion.Quick };
        Rect ClipRect(double width, double inset) => new(0, 0, width - inset, MenuPanel.ActualHeight);
        // Only the page animation is awaited; the three share duration and easing, so they finish
        // together.
        pageMove.Completed += (_, _) => finished.TrySetResult();
        panelClip.BeginAnimation(RectangleGeometry.RectProperty,
            new RectAnimation(ClipRect(from, 0), ClipRect(to, 0), Motion.QuickDuration) { EasingFunction = Motion.Quick });
        contentClip.BeginAnimation(RectangleGeometry.RectProperty,
            new RectAnimation(ClipRect(from, ContentInset), ClipRect(to, ContentInset), Motion.QuickDuration) { EasingFunction = Motion.Quick });
        shift.BeginAnimation(TranslateTransform.XProperty, pageMove);

        await finished.Task;                                    // FillBehavior defaults to HoldEnd
        // The clip geometries and the transform holding the end values are dropped once the final
        // state is in place.
        ApplyMenu(collapse);
        MenuPanel.Clip = null;
        MenuContent.Clip = null;
        PageArea.RenderTransform = Transform.Identity;
        PageArea.CacheMode = null;
        // The rail footer becomes visible only now, so it fades in over 120 ms.
        if (collapse) FooterRail.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Motion.Ms(120)));
        _menuMoving = false;
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception stays in the returned task.
    /// </summary>
    private static async Task SaveMenuAsync(bool collapsed)
    {
        try { await App.Services.GetRequiredService<VelvoRix.Services.SettingsService>().SetAsync("Ui.MenuCollapsed", collapsed ? "1" : "0"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The colours are baked into the pages; the deck forgets the
    /// pages it had ready and they are prepared again.</summary>
    private void OnThemeChanged()
    {
        // Pages built with the old colours are dropped and rebuilt in the background under the
        // same idle conditions.
        PageHost.Forget();
        WarmUpAsync();
    }

    // --- sections made ready in the background -----------------------------

    // Every section is built once while the user is idle, so that opening one
    // is an instant swap. Work waits whenever there is input or a modal window.
    private bool _warming;

    /// <summary>
    /// The _warming flag lets only one run proceed; a call made during a run returns at once.
    /// </summary>
    private async Task WarmUpAsync()
    {
        if (_warming) return;
        _warming = true;
        var started = System.Diagnostics.Stopwatch.StartNew();
        var made = 0;
        try
        {
            // Order items are skipped. ToList takes a snapshot, so changes to NavItems during the
            // awaits do not break the loop.
            foreach (var item in _viewModel.NavItems.Where(n => !n.IsOrder).ToList())
            {
                // QuietAsync returns false only once the window has closed, which ends the whole
                // run.
                if (!await QuietAsync()) return;
                // Items not yet Ready are readied first; if that fails, the item is skipped.
                if (!item.Ready && !await _viewModel.WarmAsync(item)) continue;
                if (PageHost.Has(item.Page)) continue;
                if (!await QuietAsync()) continue;

                // The note is set before the prepare call, so while it runs the watchdog holds the
                // section being built.
                UiWatchdog.Note($"прогрев вида «{item.Title}»");
                await PageHost.PrepareAsync(item.Page);
                // The watchdog is told again where the user actually is.
                string where;
                // The location is the Ready menu item whose page is the current one; otherwise it
                // is the generic main-window label.
                if (_viewModel.CurrentPage is { } shown
                    && _viewModel.NavItems.FirstOrDefault(n => n.Ready && n.Page == shown) is { } current)
                    where = $"раздел «{current.Title}»";
                else
                    where = "главное окно";
                UiWatchdog.Note(where);
                made++;
            }
            // The order page is warmed last and only when quiet; the log line appears only if at
            // least one section was built.
            if (await QuietAsync()) await WarmOrderAsync();
            if (made > 0) Serilog.Log.Information("Sections made ready in advance: {Count} in {Seconds:0.0} s", made, started.Elapsed.TotalSeconds);
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "The sections were not made ready in advance"); }
        finally { _warming = false; }
    }

    /// <summary>An order page is built once on a blank order and discarded
    /// again, so that the first real order opens without that wait.</summary>
    public async Task WarmOrderAsync()
    {
        // The flag is set before any await, so a concurrent second call returns and the warm-up
        // happens at most once per window.
        if (_orderWarm) return;
        _orderWarm = true;
        var blank = new OrderPage(WorkOrderEditorViewModel.Blank(App.Services.GetRequiredService<OrderServices>()));
        await PageHost.PrepareAsync(blank);
        // The blank order is removed right after it is built, so the host does not keep it.
        PageHost.Remove(blank);
    }

    private bool _orderWarm;

    /// <summary>Waits until the window is shown and not minimized, no modal
    /// window or tour is running and there has been no input for a moment;
    /// false once the window is closed.</summary>
    private async Task<bool> QuietAsync()
    {
        while (!_closed)
        {
            // Checked every 500 ms: shown, not minimized, no modal dialog, no tour running, and at
            // least 1.5 s since the last input.
            if (IsVisible && WindowState != WindowState.Minimized && !ComponentDispatcher.IsThreadModal
                && _tour is not { IsRunning: true } && Idle() >= TimeSpan.FromSeconds(1.5)) return true;
            await Task.Delay(500);
        }
        return false;
    }

    private static TimeSpan Idle()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // A failed call counts as no idle time, so QuietAsync keeps waiting.
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // The subtraction survives tick-count wraparound: a last input at 4294967000 becomes -296
        // as an int, and with TickCount at 300 the result is 596 ms.
        return TimeSpan.FromMilliseconds((long)unchecked((uint)(Environment.TickCount - (int)info.Time)));
    }

    // --- help and the guided tour ------------------------------------------

    // Help follows the page in view; a limited login has a topic of its own.
    private HelpTopic HelpTopic => _viewModel.IsLimited
        ? HelpTopics.Limited
        : HelpTopics.For(_viewModel.CurrentPage);

    // The tour is offered until it is done or declined for good; it can be
    // run again later from the help.
    private async Task OfferTourAsync()
    {
        // Answer 0 starts the tour and 2 marks it done; any other answer does nothing, so the
        // offer returns on the next load.
        var answer = Dialogs.Choose(
            "Пройти короткое обучение? Покажу главное в программе — около трёх минут.\n\n" +
            "Его можно пройти и потом: Настройки → «Справка и поддержка» или F1 → «Пройти обучение».",
            new[] { "Пройти обучение", "Позже", "Больше не предлагать" });
        if (answer == 0) StartTour();
        else if (answer == 2) await _viewModel.MarkTourDoneAsync();
    }

    private void StartTour()
    {
        // Ignored while a tour runs or the window is hidden.
        if (_tour is { IsRunning: true } || !IsVisible) return;
        if (ComponentDispatcher.IsThreadModal)
        {
            Dialogs.Info("Обучение идёт в главном окне программы — сначала закройте открытый наряд или документ.");
            return;
        }
        Activate();
        // The first menu item is selected so that the tour starts from a known page.
        _viewModel.SelectedNav = _viewModel.NavItems[0];
        _tour = new AppTour(Root, _viewModel.IsLimited ? LimitedSteps() : FullSteps());
        // The handler ignores its argument and marks the tour done each time it fires.
        _tour.Finished += async _ => await _viewModel.MarkTourDoneAsync();
        _tour.Start();
    }

    /// <summary>
    /// Looks up an element by automation name in the shown page, or in the host when nothing is
    /// shown; the result may be null.
    /// </summary>
    private FrameworkElement? InPage(string name)
        => AppTour.Find(PageHost.Shown ?? PageHost, e => AutomationProperties.GetName(e) == name);

    /// <summary>
    /// Finds the menu row whose DataContext is the item with that title; null when no item has it.
    /// </summary>
    private FrameworkElement? InMenu(string title)
    {
        var item = _viewModel.NavItems.FirstOrDefault(n => n.Title == title);
        return item is null ? null : AppTour.Find(NavList, e => e is ListBoxItem && e.DataContext == item);
    }

    /// <summary>
    /// Steps with a null target have no highlighted element. Targets are passed as functions rather
    /// than as elements.
    /// </summary>
    private List<TourStep> FullSteps() =>
    [
        new("Добро пожаловать в АвтоПост!",
            "Покажу главное за пару минут. «Далее» или Enter — дальше, Esc — выйти из обучения.", null),
        new("Меню разделов",
            "Здесь все разделы программы: Главная, Заказ-наряды, Запись, Звонки, График смен, Склад, Деньги, Зарплата, Отчёты, Справочники и Настройки. Щёлкните раздел — он откроется справа.",
            () => NavList),
        new("Главная — что происходит сегодня",
            "«Нужно сделать» — касса, кому перезвонить, какие машины ждут, заметки смены. Рядом — запись и наряды на сегодня: щелчок открывает запись или наряд. Внизу — полоса цифр: «Сводка» (₽) — деньги, работы и запчасти за день, неделю, месяц; дальше — переходы в разделы.",
            () => PageHost),
        new("Новый наряд",
            "В «Заказ-нарядах» — кнопкой «Новый наряд» или клавишей Ins. Выберите клиента, добавьте работы и запчасти, примите оплату и «Провести».",
            () => InMenu("Заказ-наряды")),
        new("Мастер и смена",
            "Кто вошёл в программу — всё записывается от его имени. В конце дня — «Сдать смену»: пересчитать наличные и оставить заметки следующему мастеру. «Сменить мастера» — выйти к выбору мастера и войти под другим.",
            () => ShiftPanel),
        new("Что заказать",
            "Красная строка запчасти в наряде — на складе не хватает. Всё такое собирается в Склад → «Что заказать» (на Главной — «Нужно заказать» в панели цифр). Отметьте нужное → «Заказать у поставщика…»: программа узнает цены и сроки, отправит заказ и сама проследит, когда запчасти приедут. Счёт поставщика в Excel или УПД — Склад → Приходы → «Из файла…».",
            () => InMenu("Склад")),
        new("Подсказки в каждом разделе",
            "Значок «?» в углу раздела — короткие подсказки и кнопка «Подробнее в справке». F1 в любом месте — справка по тому, что открыто.",
            () => InPage("Справка по разделу")),
        new("Справка",
            "Подробная справка по всей программе — с картинками и пошаговыми примерами, поиском и частыми вопросами: F1 в любом месте или Настройки → «Справка и поддержка». Там же можно пройти это обучение заново.",
            () => InMenu("Настройки")),
        new("Горячие клавиши",
            "F2 — найти клиента, машину или наряд из любого раздела. Ctrl+N — новый наряд, Ins — новый, Del — удалить строку, Enter — открыть, F5 — обновить, Ctrl+F — поиск, Ctrl+P — печать, Ctrl+S — сохранить, Esc — назад. В наряде: F8 — добавить строку, F9 — оплата, Ctrl+Enter — следующий шаг. Готово — удачной работы!", null),
    ];

    /// <summary>
    /// The limited login's steps cover only its two sections.
    /// </summary>
    private List<TourStep> LimitedSteps() =>
    [
        new("Добро пожаловать!", "У вас урезанный вход: запись на ремонт и свои заказ-наряды. Покажу главное — «Далее» или Enter.", null),
        new("Ваши разделы", "«Заказ-наряды» и «Запись». Щёлкните раздел — он откроется справа.", () => NavList),
        new("Заказ-наряды", "Здесь все наряды. Свои вы создаёте и дополняете работами и запчастями; чужие — только смотрите. Удалить строку в наряде нельзя — если ошиблись, попросите мастера.", () => PageHost),
        new("Новый наряд", "Кнопкой или клавишей Ins: выберите клиента, добавьте работы и запчасти, «Сохранить».", () => InPage("Новый наряд")),
        new("Подсказки и справка", "«?» в углу раздела — подсказки; F1 — подробная справка. Готово — удачной работы!", () => InPage("Справка по разделу")),
    ];
}
