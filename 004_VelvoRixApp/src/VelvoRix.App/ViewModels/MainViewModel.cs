/*
 * Runs the main workspace of the program: the side menu of sections, the pages it opens, the work
 * order cards opened beside them, and the background checks feeding badges and banners. Menu
 * selection flows through OnSelectedNavChanged into OpenPage. OpenPage builds or reuses the page,
 * waits briefly for it to load, and drops any result overtaken by a newer selection.
 * NavigateMessage, sent from elsewhere or by this class itself, reaches the same path through
 * OnNavigate. LoadAsync must run once the workspace is shown, because it starts the timers and
 * checks. Stop and SwitchUser end them again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Services;
using VelvoRix.PhoneLink;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Suppliers;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Support;
using VelvoRix.Services.Ai;
using Serilog;
using VelvoRix.Services.Licensing;
using VelvoRix.Data;
using VelvoRix.Services.Photos;

namespace VelvoRix.App.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly OrganizationService _organizations;
        private readonly AuthService _auth;
        private readonly CashShiftService _cashShifts;
        private readonly SettingsService _settings;
        private readonly AppPaths _paths;
        private readonly PhoneLinkUi _phone;
        private readonly ShiftService _schedule;
        private readonly IClock _clock;
        private readonly AppUpdater _updater;
        private readonly UserSession _session;
        private readonly WorkOrderService _orders;
        private readonly LicenseService _license;
        private readonly VelvoRix.Services.CarCatalogService _catalog;
        private CashShiftState _shift;

        /// <summary>
        /// Holds every section by its exact title, including the two that are never put in
        /// NavItems; OnNavigate and GoBack look here to reach those hidden ones.
        /// </summary>
        private readonly Dictionary<string, NavItem> _sections;
        private readonly SupplierTrackingService _tracking;
        private SupportChatService _support;
        /// <summary>
        /// Reminder state: _remindFrom comes from the schedule and _handOverBy is two hours after
        /// it. _reminderDay is the date they were computed for, so the minute tick knows when to
        /// ask the schedule again.
        /// </summary>
        private DateTime? _handOverBy;
        private DateTime? _remindFrom;
        private DateTime _reminderDay;
        private MessengerHost _messenger;
        /// <summary>
        /// How long OpenPage waits for a page to load before showing it half-loaded.
        /// </summary>
        private static readonly TimeSpan SlowLoad = TimeSpan.FromMilliseconds(450);

        /// <summary>
        /// Only the reminder timer starts in the constructor; the others are started by the method
        /// they repeat, the first time it runs, after checking IsEnabled.
        /// </summary>
        private readonly DispatcherTimer _baseTimer;
        private readonly DispatcherTimer _trackingTimer;
        private readonly DispatcherTimer _updateTimer;
        private readonly DispatcherTimer _supportTimer;
        private readonly DispatcherTimer _reminderTimer;
        /// <summary>
        /// Maps each menu item made for an open card to its editor; an item is in here exactly
        /// while its card counts as open.
        /// </summary>
        private readonly Dictionary<NavItem, WorkOrderEditorViewModel> _openOrders;

        /// <summary>
        /// Raised with a page object that has been replaced or closed and is no longer shown.
        /// </summary>
        public event Action<object> PageDropped;

        public MainViewModel(OrganizationService organizations, AuthService auth, CashShiftService cashShifts,
            SettingsService settings, AppPaths paths, PhoneLinkUi phone, ShiftService schedule, IClock clock,
            AppUpdater updater, UserSession session, WorkOrderService orders, LicenseService license,
            VelvoRix.Services.CarCatalogService catalog, SupplierTrackingService tracking, OrderServices services)
        {
            _organizations = organizations;
            _auth = auth;
            _cashShifts = cashShifts;
            _settings = settings;
            _paths = paths;
            _phone = phone;
            _schedule = schedule;
            _clock = clock;
            _updater = updater;
            _session = session;
            _orders = orders;
            _license = license;
            _catalog = catalog;
            _tracking = tracking;
            _openOrders = new Dictionary<NavItem, WorkOrderEditorViewModel>();

            // Both values are read once, so a later change to the session is not reflected here.
            MasterName = session.EmployeeName;
            Finder = new FinderViewModel(services, phone);

            // Every section is known by its title; the tires and the fleet open from the tiles of the home page
            // and have no place in the menu.
            _sections = new Dictionary<string, NavItem>();
            // Section takes the title, menu group and icon glyph; the title doubles as the lookup
            // key used by navigation messages.
            Section<HomePageViewModel>("Главная", "Работа", "\uE80F");
            Section<OrdersPageViewModel>("Заказ-наряды", "Работа", "\uE8A5");
            Section<CalendarPageViewModel>("Запись", "Работа", "\uE787");
            Section<CallsPageViewModel>("Звонки", "Работа", "\uE717");
            Section<ShiftsPageViewModel>("График смен", "Работа", "\uE8BF");
            Section<StockPageViewModel>("Склад", "Учёт", "\uE7B8");
            Section<MoneyPageViewModel>("Деньги", "Учёт", "\uE8C7");
            Section<SalaryPageViewModel>("Зарплата", "Учёт", "\uE716");
            Section<ReportsPageViewModel>("Отчёты", "Учёт", "\uE9D2");
            Section<ReferencesPageViewModel>("Справочники", "Программа", "\uE8F1");
            Section<SettingsPageViewModel>("Настройки", "Программа", "\uE713");
            Section<TireStoragePageViewModel>(TireStoragePageViewModel.Title, "Работа", "\uE7C1");
            Section<FleetPageViewModel>(FleetPageViewModel.Title, "Работа", "\uE804");

            // A limited login sees only the records and its own orders.
            string[] menu = session.IsLimited
                ? ["Заказ-наряды", "Запись"]
                : ["Главная", "Заказ-наряды", "Запись", "Звонки", "График смен", "Склад", "Деньги", "Зарплата", "Отчёты", "Справочники", "Настройки"];
            // Titles missing from _sections would throw here, so every entry of both menus must
            // match a Section call above.
            NavItems = new ObservableCollection<NavItem>(menu.Select(title => _sections[title]));

            // Interval of each background job: base watch 30 s, supplier tracking 20 min, updates
            // 6 h, support 1 min, reminder 1 min.
            _baseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _trackingTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            _supportTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _reminderTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _reminderTimer.Tick += OnReminderTick;
            _reminderTimer.Start();

            // Weak subscriptions let the long-lived services hold these handlers without keeping
            // this view model alive.
            WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(phone, nameof(PhoneLinkUi.Changed), OnPhoneChanged);
            WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(phone, nameof(PhoneLinkUi.DataChanged), OnPhoneSaved);
            WeakEventManager<LicenseService, EventArgs>.AddHandler(license, nameof(LicenseService.Changed), OnLicenseChanged);
            // Messages sent by this class itself, as in AcceptShift, also come back through
            // OnNavigate.
            WeakReferenceMessenger.Default.Register<MainViewModel, NavigateMessage>(this, (me, message) => me.OnNavigate(message));

            // Both banners are filled from the services' current state before any refresh has run.
            RefreshPhone();
            RefreshLicense();
        }

        /// <summary>
        /// A section of the program: its page is made by the container the first time it is opened.
        /// </summary>
        private void Section<TPage>(string title, string group, string glyph) where TPage : notnull
        {
            // The factory resolves the page from the container on demand, so no page is built
            // until the item is asked for it.
            var item = new NavItem(title, group, glyph, () => App.Services.GetRequiredService<TPage>());
            // Hands the item the Today method itself, not a fixed date, so it always reads the
            // clock's current date.
            item.Today = Today;
            _sections[title] = item;
        }

        [ObservableProperty]
        private bool phonePaired;

        [ObservableProperty]
        private bool phoneOnline;

        [ObservableProperty]
        private string phoneText;

        private async Task OnPhoneSavedAsync()
        {
            try
            {
                // Only the orders, home and calendar pages are reloaded; `or` binds inside the
                // pattern, so the test is "one of the three and loadable".
                if (CurrentPage is OrdersPageViewModel or HomePageViewModel or CalendarPageViewModel
                    && CurrentPage is ILoadable loadable)
                    await loadable.LoadAsync();

                // Any failure, from the page or the counters, is logged and swallowed, because
                // this runs from an async void event handler.
                await RefreshCountsAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The page was not refreshed after a change from the phone");
            }
        }

        private void RefreshPhone()
        {
            var phone = _phone.Status;
            PhonePaired = phone.Paired;
            PhoneOnline = phone.Connected;
            // Paired and connected are kept apart: a paired phone can still show as not on the
            // line.
            PhoneText = phone.Connected ? "Телефон на связи" : "Телефон не на связи";
        }

        private void OnPhoneChanged(object sender, EventArgs e) => RefreshPhone();

        /// <summary>
        /// The handler is async void, so OnPhoneSavedAsync itself catches everything.
        /// </summary>
        private async void OnPhoneSaved(object sender, EventArgs e) => await OnPhoneSavedAsync();

        /// <summary>
        /// The tour is the user's own, so the answer is kept for each of them.
        /// </summary>
        public async Task<bool> TourDoneAsync()
        {
            // Without an employee id there is no key to look up, so the tour counts as not done.
            if (_session.EmployeeId is not { } id) return false;
            // Any stored value marks the tour done; MarkTourDoneAsync writes "1".
            return await _settings.GetAsync($"Tour.Done.{id}") is not null;
        }

        public async Task MarkTourDoneAsync()
        {
            if (_session.EmployeeId is { } id) await _settings.SetAsync($"Tour.Done.{id}", "1");
        }

        public bool IsLimited => _session.IsLimited;

        public bool IsOfficePc => _session.IsOfficePc;

        public ObservableCollection<NavItem> NavItems { get; }
        public string MasterName { get; }
        public FinderViewModel Finder { get; }

        /// <summary>
        /// У урезанного входа поиска нет.
        /// </summary>
        public void ToggleFinder()
        {
            // Finder is still created for a limited login; only the toggle is blocked.
            if (!IsLimited) Finder.Toggle();
        }

        /// <summary>
        /// Creates a new work order from anywhere in the workspace.
        /// </summary>
        public void NewOrder()
        {
            // An office PC cannot create orders.
            if (IsOfficePc) return;

            // Reading Page builds the orders page if it was not built yet; the command runs only
            // when it allows it right now.
            var orders = NavItems.First(n => n.Title == "Заказ-наряды").Page as OrdersPageViewModel;
            if (orders is not null && orders.NewCommand.CanExecute(null))
                orders.NewCommand.Execute(null);
        }

        [ObservableProperty]
        private string organizationName;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HandOverCaption))]
        private string handOverReminder;

        [ObservableProperty]
        private NavItem selectedNav;

        [ObservableProperty]
        private object currentPage;

        public event Action SwitchUserRequested;

        /// <summary>
        /// The first section is shown the moment the workspace opens.
        /// </summary>
        public async Task LoadAsync()
        {
            // A missing organization leaves the name null rather than failing.
            var organization = await _organizations.GetAsync();
            OrganizationName = organization?.Name;

            // Setting SelectedNav triggers OnSelectedNavChanged, which opens the first menu
            // section.
            SelectedNav = NavItems[0];
            await RefreshCountsAsync();
            // Drafts are restored before the timers start, so the cards sit in the menu when the
            // background work begins.
            await RestoreDraftsAsync();

            // Not awaited: LoadAsync goes on while the update check runs, and the check starts its
            // own six-hour timer.
            if (!IsLimited && !IsOfficePc) CheckUpdateAsync();

            // The IsEnabled test keeps a second LoadAsync from attaching another tick handler.
            if (_paths.IsServerBase && !_baseTimer.IsEnabled)
            {
                _baseTimer.Tick += async (_, _) => await BaseWatch.FollowAsync();
                _baseTimer.Start();
            }

            // Also not awaited, and like CheckUpdateAsync it starts its own timer on the first
            // run.
            if (!IsLimited && !IsOfficePc) TrackAsync();

            if (!IsOfficePc) StartMessenger();

            // Runs for every kind of login, without being awaited.
            CheckSupportAsync();
            await RefreshShiftAsync();
            await RefreshLicenseAsync();

            await AskServiceVehiclesAsync();

            // With no license state known, writing is assumed allowed and the shift is offered.
            if (CanAcceptShift && (_license.Current?.CanWrite ?? true))
                await AcceptShift();
        }

        private async Task AskServiceVehiclesAsync()
        {
            if (IsLimited || IsOfficePc) return;
            // A non-null answer means the question was answered before, so it is asked only once.
            if (await _catalog.ServicedAsync() is not null) return;

            EditDialog.Open(new ServiceVehiclesQuestionViewModel(_catalog));
        }

        [ObservableProperty]
        private string licenseBanner;

        [ObservableProperty]
        private bool licenseStop;

        [ObservableProperty]
        private string licenseShort;

        public bool CanOpenLicense => !IsLimited;

        private void OnLicenseChanged(object _, EventArgs e) => RefreshLicense();

        private void RefreshLicense()
        {
            // A null state clears the banner and short text and turns the stop flag off.
            var state = _license.Current;
            LicenseBanner = state?.Banner;
            LicenseStop = state?.BannerIsStop ?? false;
            LicenseShort = state?.Short;
        }

        /// <summary>
        /// A licence problem must not break the workspace.
        /// </summary>
        private async Task RefreshLicenseAsync()
        {
            try
            {
                await _license.RefreshAsync();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so LoadAsync and the reminder tick go on.
                Log.Warning(ex, "The license was not checked");
            }
        }

        [RelayCommand]
        private void OpenLicense()
        {
            // Goes through the same path as any navigation message, with the second argument of
            // NavigateMessage.
            OnNavigate(new NavigateMessage("Настройки", 13));
        }

        /// <summary>
        /// The menu badge shows what is still to be done, not how many orders exist.
        /// </summary>
        public async Task RefreshCountsAsync()
        {
            // A limited login never shows the badge, so the counters are not queried.
            if (IsLimited) return;

            var orders = NavItems.FirstOrDefault(n => n.Title == "Заказ-наряды");
            // The orders item may be missing from NavItems; then there is nothing to badge.
            if (orders is null) return;

            try
            {
                var counters = await _orders.CountersAsync();
                // Only the Open counter is shown; other counters are ignored here.
                orders.Count = counters.Open;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The numbers of the menu were not refreshed");
            }
        }

        private async Task TrackAsync()
        {
            // The first call starts the 20-minute timer; later calls come from the timer itself
            // and find it enabled.
            if (!_trackingTimer.IsEnabled)
            {
                _trackingTimer.Tick += async (_, _) => await TrackAsync();
                _trackingTimer.Start();
            }

            try
            {
                // The await binds before the comparison: the page is reloaded only when the
                // refresh reports one or more changes, and only on the orders or home page.
                if (await _tracking.RefreshAsync() > 0 && CurrentPage is OrdersPageViewModel or HomePageViewModel
                    && CurrentPage is ILoadable loadable)
                    await loadable.LoadAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Supplier orders were not checked");
            }

            // Outside any try, unlike the three jobs around it.
            await App.Services.GetRequiredService<ServerTimeService>().SyncAsync();

            try
            {
                // Each job has its own try, so one failing does not stop the ones after it.
                await App.Services.GetRequiredService<PaymentService>().SettleCardsAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Card operations were not settled");
            }

            try
            {
                var photos = App.Services.GetRequiredService<OrderPhotoService>();
                // Files are moved into the base first, then the sweep runs over what is there.
                await photos.MoveFilesToBaseAsync();
                await photos.SweepAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Old photos were not removed");
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UpdateText))]
        private AvailableUpdate update;

        /// <summary>
        /// Null when no update is known, so the view can hide the button on the text alone.
        /// </summary>
        public string UpdateText => Update is null ? null : $"Обновить до версии {Update.Version}";

        private async Task CheckUpdateAsync()
        {
            if (!_updateTimer.IsEnabled)
            {
                _updateTimer.Tick += async (_, _) => await CheckUpdateAsync();
                _updateTimer.Start();
            }

            // Checks are skipped when the program does not run as an installed copy, though the
            // timer keeps ticking.
            if (!AppUpdater.IsInstalled) return;

            try
            {
                // A null result clears any update found before.
                Update = await _updater.CheckAsync();
            }
            catch (ServiceException ex)
            {
                // Only ServiceException is caught here; it is logged as information, not as a
                // warning.
                Log.Information("Update check skipped: {Reason}", ex.Message);
            }
        }

        [RelayCommand]
        private Task InstallUpdate() => Update is { } update
            ? _updater.ConfirmAndInstallAsync(update)
            : Task.CompletedTask;

        [ObservableProperty]
        private string supportText;

        private async Task CheckSupportAsync()
        {
            if (_support is null)
            {
                // The service is resolved and subscribed only once; later timer ticks find
                // _support already set.
                _support = App.Services.GetRequiredService<SupportChatService>();
                System.Windows.WeakEventManager<SupportChatService, EventArgs>.AddHandler(
                    _support, nameof(SupportChatService.Read), (_, _) => SupportText = null);

                _supportTimer.Tick += async (_, _) => await CheckSupportAsync();
                _supportTimer.Start();
            }

            try
            {
                // Maps the count of unread answers to the badge: 0 clears it, 1 gives the singular
                // text, and 3 gives "Ответы поддержки: 3".
                SupportText = await _support.CheckAsync() switch
                {
                    0 => null,
                    1 => "Ответ поддержки",
                    var count => $"Ответы поддержки: {count}"
                };
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Answers of the support were not checked");
            }
        }

        [RelayCommand]
        private void OpenSupport()
        {
            // Opening the window is reading them — and it tells the service the same thing,
            // but the badge should go out together with the window, not a minute later.
            SupportText = null;
            SupportWindow.Open();
        }

        [ObservableProperty]
        private string shiftText;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAcceptShift))]
        private bool hasDesk;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAcceptShift))]
        private bool hasMyShift;

        /// <summary>
        /// Re-evaluated whenever HasDesk or HasMyShift change, through their
        /// NotifyPropertyChangedFor attributes.
        /// </summary>
        public bool CanAcceptShift => HasDesk && !HasMyShift && !IsLimited && !IsOfficePc;

        private async Task RefreshShiftAsync()
        {
            var shift = await _cashShifts.StateAsync();
            // Kept for AcceptShift and HandOverShift, which need the full state and not only the
            // flags.
            _shift = shift;
            HasDesk = shift.HasDesk;
            // My shift means an open shift whose employee id equals the session's; no open shift
            // gives false.
            HasMyShift = shift.Open is { } open && open.EmployeeId == _session.EmployeeId;

            // A limited login and an office PC get a fixed line. Otherwise a desk with a shift
            // held by someone else names the holder, a desk with no open shift says it is not
            // accepted, and every other case clears the text.
            ShiftText = IsLimited
                ? "Урезанный вход: запись и свои наряды"
                : IsOfficePc
                    ? "Клиентский компьютер: касса и смена — на приёмке"
                    : shift.HasDesk && !HasMyShift
                        ? shift.Open is { } holder ? $"Касса у {holder.Employee?.FullName} — смена не сдана" : "Смена не принята"
                        : null;

            // The reminder depends on HasMyShift, so it is recomputed after every state refresh.
            await RefreshReminderAsync();
        }

        [RelayCommand]
        private async Task AcceptShift()
        {
            // The state is re-read first so the decision is not made on stale flags.
            await RefreshShiftAsync();
            if (!CanAcceptShift || _shift is not { HasDesk: true } shift) return;

            // Accepting reloads the state and re-sends navigation to the current section, which
            // OnNavigate then reopens. Cancelling the dialog signs the user out through
            // SwitchUser.
            if (EditDialog.Open(new CashShiftOpenViewModel(_cashShifts, shift)))
            {
                await RefreshShiftAsync();
                WeakReferenceMessenger.Default.Send(new NavigateMessage(SelectedNav?.Title ?? "Главная"));
            }
            else
                await SwitchUser();
        }

        /// <summary>
        /// Hands over the cash shift; the register and the terminal of this workplace, where it has them,
        /// are closed from the same form.
        /// </summary>
        [RelayCommand]
        private async Task HandOverShift()
        {
            await RefreshShiftAsync();
            // Only the holder of the open shift can hand it over.
            if (!HasMyShift || _shift is not { } shift) return;

            var kkt = App.Services.GetRequiredService<KktService>();
            // The register is looked up only when the register service works; no place means the
            // form gets no register service and no terminal.
            var place = await kkt.WorksAsync() ? await kkt.HereAsync() : null;
            if (EditDialog.Open(new CashShiftCloseViewModel(_cashShifts, shift, place is null ? null : kkt, place?.Terminal is not null)))
            {
                await RefreshShiftAsync();
                // Not awaited. The id comes from the state read before the dialog, so it is the
                // shift that was just handed over.
                _ = BreakDownNotesAsync(shift.Open!.Id);
            }
        }

        private static async Task BreakDownNotesAsync(int shiftId)
        {
            try
            {
                var notes = App.Services.GetRequiredService<ShiftNotesService>();
                // ServiceException is logged as information and anything else as a warning;
                // neither reaches the caller.
                if (await notes.CanBreakDownAsync()) await notes.BreakDownAsync(shiftId, true);
            }
            catch (ServiceException ex)
            {
                Log.Information("The notes of the shift are not broken down: {Reason}", ex.Message);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The notes of the shift are not broken down");
            }
        }

        public bool HasOpenOrders => _openOrders.Count > 0;

        /// <summary>
        /// Shows an order that is already open, without opening another one.
        /// </summary>
        public bool ShowOrder(int id)
        {
            // A missing id yields the default pair, whose Key is null.
            var item = _openOrders.FirstOrDefault(o => o.Value.Id == id).Key;
            if (item is null) return false;

            SelectedNav = item;
            return true;
        }

        /// <summary>
        /// The time is added only while the reminder text is shown; otherwise the plain caption
        /// stays.
        /// </summary>
        public string HandOverCaption =>
            _handOverBy is { } until && HandOverReminder is not null
                ? $"Сдать смену до {until:HH:mm}"
                : "Сдать смену";

        private async Task RefreshReminderAsync()
        {
            _reminderDay = _clock.Now.Date;
            // A reminder time is asked from the schedule only for the holder of the open shift
            // with a known employee id.
            _remindFrom = HasMyShift && _session.EmployeeId is { } employee
                ? await _schedule.HandOverReminderAsync(employee, _clock.Now)
                : null;
            UpdateReminder();
        }

        private void UpdateReminder()
        {
            // _handOverBy is set before HandOverReminder, so the caption refresh raised by that
            // property already sees the new time.
            _handOverBy = _remindFrom?.AddHours(2);
            var now = _clock.Now;

            // The text appears from the reminder time on. For a reminder at 17:00 it shows from
            // 17:00 and names 19:00 as the deadline.
            HandOverReminder = HasMyShift && _remindFrom is { } from && now >= from
                ? $"Сегодня последний день вашей смены по графику — сдайте смену до конца рабочего дня ({from.AddHours(2):HH:mm})."
                : null;
        }

        private async void OnReminderTick(object sender, EventArgs e)
        {
            // After midnight the reminder and the license are fetched again; within the same day
            // only the clock is compared.
            if (_clock.Now.Date != _reminderDay)
            {
                await RefreshReminderAsync();
                await RefreshLicenseAsync();
            }
            else
                UpdateReminder();

            // The menu badge is refreshed every minute either way.
            await RefreshCountsAsync();
        }

        private DateTime Today() => _clock.Now.Date;

        /// <summary>
        /// Stops the background work.
        /// </summary>
        public void Stop()
        {
            // Stops every timer; a later call that restarts one must attach its handler again.
            _reminderTimer.Stop();
            _updateTimer.Stop();
            _baseTimer.Stop();
            _trackingTimer.Stop();
            _supportTimer.Stop();

            // Weak event subscriptions are left as they are.
            if (_messenger is not null) _messenger.RepliesArrived -= OnReplies;
        }

        private void StartMessenger()
        {
            _messenger = App.Services.GetRequiredService<MessengerHost>();
            _messenger.RepliesArrived += OnReplies;
            // The handler is attached before Start, so replies arriving at once are not missed.
            _messenger.Start();
        }

        private void OnReplies(object sender, EventArgs e)
        {
            // Queued on the UI dispatcher; with no current application nothing runs. Only the home
            // page is reloaded.
            Application.Current?.Dispatcher.InvokeAsync(async () =>
            {
                if (CurrentPage is HomePageViewModel home) await home.LoadAsync();
            });
        }

        [RelayCommand]
        private async Task SwitchUser()
        {
            // If unsaved cards could not be drafted and the user declines, nothing is stopped.
            if (!CanLeaveOrders()) return;

            Stop();
            await _auth.SignOutAsync();
            // Unregistering stops OnNavigate for this instance before the event lets the owner
            // show the next user.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            SwitchUserRequested?.Invoke();
        }

        /// <summary>
        /// Brings back the orders the user left unsaved; a draft that no longer fits is given up.
        /// </summary>
        private async Task RestoreDraftsAsync()
        {
            // Drafts are stored per employee, so without an id there is nothing to restore.
            if (_session.EmployeeId is not { } employee) return;

            var services = App.Services.GetRequiredService<OrderServices>();
            foreach (var draft in services.Drafts.List(employee))
            {
                try
                {
                    var editor = await WorkOrderEditorViewModel.FromDraftAsync(services, draft);
                    // Restored cards go into the menu without being selected; a null editor is
                    // skipped.
                    if (editor is not null) OpenOrder(editor, false);
                }
                catch (ServiceException ex)
                {
                    Log.Information("A draft of an order is given up: {Reason}", ex.Message);
                    // Only a ServiceException deletes the draft; other failures keep it for the
                    // next start.
                    services.Drafts.Delete(employee, draft.Key);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "A draft of an order was not brought back");
                }
            }
        }

        /// <summary>
        /// Opens an order in its own page; the window behind it becomes the menu.
        /// </summary>
        public void OpenOrder(WorkOrderEditorViewModel editor, bool show = true)
        {
            // The orders item is in both menus, so First finds it here.
            var orders = NavItems.First(n => n.Title == "Заказ-наряды");
            // Сначала страница, потом пункт: страница нужна замыканию, которое живёт
            // в самом пункте.
            var page = new OrderPage(editor);

            // ReturnTo is the section shown now, or the orders section when another card is shown.
            var item = new NavItem(editor.MenuTitle, orders.Group, "\uE7C3", () => page)
            {
                IsOrder = true,
                Ready = true, // the editor is already loaded when it is handed over
                Marked = editor.HasUnsaved,
                ReturnTo = _shownItem is { IsOrder: false } ? _shownItem : orders,
            };

            // Back and Close on the page and the editor's own close request all route to the same
            // methods; CloseOrder ignores a second call.
            page.Back = () => LeaveOrder(item, editor);
            page.Close = () => CloseOrder(item, editor);
            editor.CloseRequested += () => CloseOrder(item, editor);

            editor.PropertyChanged += (_, e) =>
            {
                // Keeps the menu item's mark and title following the editor as it changes.
                if (e.PropertyName == nameof(WorkOrderEditorViewModel.HasUnsaved)) item.Marked = editor.HasUnsaved;
                else if (e.PropertyName == nameof(WorkOrderEditorViewModel.MenuTitle)) item.Title = editor.MenuTitle;
            };

            _openOrders[item] = editor;
            // Cards go after the orders item and after any cards already there. With Главная,
            // Заказ-наряды, card A and Запись in the menu, a new card goes to index 3, before
            // Запись.
            var at = NavItems.IndexOf(orders) + 1;
            while (at < NavItems.Count && NavItems[at].IsOrder) at++;
            NavItems.Insert(at, item);

            if (show)
            {
                SelectedNav = item;
                // Подбор детали — первое, что делают со свежей карточкой.
                if (editor.Id == 0 && editor.IsEditable) editor.WorkSearchFocus++;
            }
        }

        /// <summary>
        /// Back keeps an unsaved card open and closes a saved one.
        /// </summary>
        private void LeaveOrder(NavItem item, WorkOrderEditorViewModel editor)
        {
            if (editor.HasUnsaved) GoBack(item);
            else CloseOrder(item, editor);
        }

        private void CloseOrder(NavItem item, WorkOrderEditorViewModel editor)
        {
            // Returns quietly if the card is already closed or the editor refuses to close.
            if (!_openOrders.ContainsKey(item) || !editor.CanClose()) return;

            _openOrders.Remove(item);
            // Selection moves away before the item leaves NavItems, so the menu never selects a
            // removed item.
            if (SelectedNav == item) GoBack(item);
            NavItems.Remove(item);

            // Made is read, not Page, so a page never built is not built just to be dropped.
            if (item.Made is { } page) PageDropped?.Invoke(page);
        }

        private void GoBack(NavItem from)
        {
            // A card can also have been opened from a section's own controls, which
            // puts that section into its return — and that section is not in NavItems.
            var was = from.ReturnTo;
            // A ReturnTo that is no longer anywhere, like a closed card, falls back to the orders
            // section.
            var back = was is not null && (NavItems.Contains(was) || _sections.ContainsValue(was))
                ? was
                : NavItems.First(n => n.Title == "Заказ-наряды");

            if (NavItems.Contains(back))
            {
                SelectedNav = back;
                return;
            }

            // A hidden section is opened directly; clearing SelectedNav keeps the menu from
            // showing a stale choice.
            SelectedNav = null;
            OpenPage(back);
        }

        /// <summary>
        /// Checks every open card before the whole program leaves its work.
        ///
        /// Unsaved cards are first written as drafts; only when that fails is the user asked.
        /// </summary>
        public bool CanLeaveOrders(bool ask = true)
        {
            // SaveDraft runs only for unsaved cards, thanks to the short-circuit; a card counts
            // only when its draft could not be written.
            var unsaved = _openOrders.Values.Count(o => o.HasUnsaved && !o.SaveDraft());
            // With ask false the check never blocks, but the drafts have still been written.
            if (unsaved == 0 || !ask) return true;

            return Dialogs.Confirm(
                $"Несохранённые наряды не удалось записать в черновик: {unsaved}. Выйти и потерять их?",
                false);
        }

        private void OnNavigate(NavigateMessage message)
        {
            var item = NavItems.FirstOrDefault(n => n.Title == message.Title);
            if (item is null)
            {
                // A limited login cannot reach the hidden sections by message.
                if (!_session.IsLimited && _sections.GetValueOrDefault(message.Title) is { } hidden)
                {
                    // The pending tab and target wait in fields until OpenPage reads and clears
                    // them.
                    _pendingTab = message.Tab;
                    _pendingTarget = message.Target;
                    // Clearing the selection makes a later click on any menu item a real change.
                    SelectedNav = null;
                    OpenPage(hidden);
                }
                return;
            }

            _pendingTab = message.Tab;
            _pendingTarget = message.Target;

            // Selecting the item already selected raises no change, so the page is opened
            // directly.
            if (item == SelectedNav)
                OpenPage(item);
            else
                SelectedNav = item;
        }

        partial void OnSelectedNavChanged(NavItem oldValue, NavItem newValue)
        {
            // Set while OpenPage restores the old selection, so that restore does not open a page
            // again.
            if (_stayingOn) return;

            // The transition delay is asked only when moving between two different non-null items.
            OpenPage(newValue, oldValue != null && newValue != null && oldValue != newValue);
        }

        /// <summary>
        /// _opening counts OpenPage calls so a slow one can tell it was overtaken; _shownItem and
        /// _shownTitle describe the page actually on screen.
        /// </summary>
        private int _opening;
        private string _shownTitle;

        private bool _stayingOn;
        private NavItem _shownItem;

        private int _pendingTab;
        private object _pendingTarget;

        private async void OpenPage(NavItem item, bool plateRides = false)
        {
            if (item == null) return;

            var leaving = _shownItem;
            // Only the settings page may refuse to be left; the selection is then put back on it.
            if (leaving is not null
                && leaving.Page is SettingsPageViewModel open
                && !ReferenceEquals(leaving, item)
                && !await open.CanLeaveAsync())
            {
                _stayingOn = true;
                SelectedNav = leaving;
                _stayingOn = false;
                return;
            }

            // Each call takes a new number; only the call still holding the latest number may show
            // its page.
            var presented = ++_opening;
            var started = Stopwatch.StartNew();

            // Renew may hand back a page the item no longer uses, which is dropped once the switch
            // is decided.
            var dropped = item.Renew();
            var page = item.Page;
            // Not awaited: the badge refreshes alongside the switch.
            _ = RefreshCountsAsync();

            // Pending values are taken and cleared at once, so they apply only to this opening.
            var tab = _pendingTab;
            var target = _pendingTarget;
            _pendingTab = 0;
            _pendingTarget = null;

            UiWatchdog.Note($"открывается «{item.Title}»");

            // A section already prepared does not wait for the base again.
            if (item.Ready && target is null && tab == 0)
            {
                CurrentPage = page;
                _shownItem = item;
                _shownTitle = item.Title;
                UiWatchdog.Note($"раздел «{item.Title}»");

                // When the page is shown before waiting, the reload follows the animation delay
                // and runs only if no newer opening came meanwhile.
                if (Motion.On) await Task.Delay(240);
                if (presented == _opening && page is ILoadable ready) await ready.LoadAsync();
                return;
            }

            // A target goes to the page's own OpenAsync. A differing tab is only selected, through
            // the tuple's first item, with no reload. Otherwise the page loads as usual.
            var loading = target is not null && page is INavigationTarget aimed
                ? aimed.OpenAsync(target)
                : tab > 0 && page is ITabbedPage tabs && tabs.SelectedTabIndex != tab
                    ? ((tabs.SelectedTabIndex = tab), Task.CompletedTask).Item2
                    : page is ILoadable loadable ? loadable.LoadAsync() : Task.CompletedTask;

            // Waits at most SlowLoad: a load taking 100 ms shows the page loaded, while a load
            // taking 2 s shows it after 450 ms and keeps loading.
            if (!loading.IsCompleted)
                await Task.WhenAny(loading, Task.Delay(SlowLoad));

            // With the transition on, the switch lasts at least 220 ms in total: after 100 ms
            // spent loading, 120 ms more are waited.
            var rest = TimeSpan.FromMilliseconds(plateRides && Motion.On ? 220 : 0) - started.Elapsed;
            if (rest > TimeSpan.Zero) await Task.Delay(rest);

            // An overtaken call shows nothing, still drops the replaced page, and only logs a load
            // that later fails.
            if (presented != _opening)
            {
                if (dropped is not null) PageDropped?.Invoke(dropped);
                loading.ContinueWith(t => Log.Warning(t.Exception, "A section left before it loaded failed to load"),
                    TaskContinuationOptions.OnlyOnFaulted);
                return;
            }
            CurrentPage = page;
            _shownItem = item;
            _shownTitle = item.Title;
            UiWatchdog.Note($"раздел «{item.Title}»");
            if (dropped is not null) PageDropped?.Invoke(dropped);
            await loading;
            // Ready is set only after the load finishes, so the next visit takes the fast path.
            item.Ready = true;
        }

        /// <summary>
        /// Builds and loads a page before it is shown, so that the switch paints page content
        /// rather than an empty page.
        /// </summary>
        public async Task<bool> WarmAsync(NavItem item)
        {
            // Returns true only when this call did the loading; a page already ready is left
            // alone.
            if (item.Ready) return false;
            try
            {
                UiWatchdog.Note($"прогрев «{item.Title}»");
                if (item.Page is ILoadable loadable) await loadable.LoadAsync();
                item.Ready = true;
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The section {Section} was not made ready in advance", item.Title);
                return false;
            }
            finally
            {
                // The watchdog note goes back to the section on screen whether warming worked or
                // not.
                UiWatchdog.Note($"раздел «{_shownTitle}»");
            }
        }
    }
}
