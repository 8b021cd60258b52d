using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Cloud;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Tires;
using VelvoRix.App.Views;
using Serilog;

namespace VelvoRix.App.ViewModels
{
    public partial class HomePageViewModel(UserSession session, BackupService backups, SettingsService settings, OrderServices orderServices, WorkOrderService orders, AppointmentService appointments, IClock clock, ShiftService shifts, EmployeeService employees, CashDifferenceService differences, CallLogService calls, PhoneLinkUi phone, ReorderService reorder, TireStorageService tires, LicenseGate license, ClientMessageService messages, YandexBackupService yandex, ShiftBriefService brief, SummaryServices summary, ShiftNotesService shiftNotes) : ObservableObject, ILoadable
    {
        private readonly UserSession _session = session;
        private readonly BackupService _backups = backups;
        private readonly SettingsService _settings = settings;
        private readonly OrderServices _orderServices = orderServices;
        private readonly WorkOrderService _workOrders = orders;
        private readonly AppointmentService _appointments = appointments;
        private readonly IClock _clock = clock;
        private readonly ShiftService _shifts = shifts;
        private readonly EmployeeService _employees = employees;
        private readonly CashDifferenceService _cashDifferences = differences;
        private readonly CallLogService _calls = calls;
        private readonly PhoneLinkUi _phone = phone;
        private readonly ReorderService _reorder = reorder;
        private readonly TireStorageService _tires = tires;
        private readonly LicenseGate _license = license;
        private readonly ClientMessageService _messages = messages;
        private readonly YandexBackupService _yandex = yandex;
        private readonly ShiftBriefService _briefs = brief;
        private readonly SummaryServices _summary = summary;
        private readonly ShiftNotesService _shiftNotes = shiftNotes;

        private bool _listening;
        /// <summary>
        /// Static, so only one morning summary is written at a time across every instance of the
        /// page.
        /// </summary>
        private static bool _morningWriting;

        /// <summary>
        /// Which shifts the assistant has not managed to break down.
        /// </summary>
        private static readonly HashSet<int> NotBrokenDown = [];

        /// <summary>
        /// The brief of the shift: the notes of the other shift and the cars.
        /// </summary>
        [ObservableProperty] private ShiftBrief? _brief;

        /// <summary>
        /// The notes on the home page open.
        /// </summary>
        [ObservableProperty] private bool _briefExpanded = true;

        /// <summary>
        /// The notes of the other shift, when there are such.
        /// </summary>
        private bool HasBriefNotes => !string.IsNullOrWhiteSpace(Brief?.Notes);

        /// <summary>
        /// The assistant is choosing the tasks out of the notes.
        /// </summary>
        [ObservableProperty] private bool _notesBusy;

        /// <summary>
        /// What remains to be done: the notes of the other shift, the cash desk, the call-backs,
        /// the cars and the backups.
        /// </summary>
        [ObservableProperty]
        private IReadOnlyList<TodoSection> _todoSections = [];

        /// <summary>
        /// How much remains, on the tab of the Home page.
        /// </summary>
        [ObservableProperty] private string? _todoCount;

        /// <summary>
        /// Something has remained.
        /// </summary>
        [ObservableProperty] private bool _hasTodo;

        /// <summary>
        /// Set while LoadAsync applies its results, so RefreshTodo runs once at the end instead of
        /// once per changed property.
        /// </summary>
        private bool _applying;

        partial void OnBriefChanged(ShiftBrief? value) => RefreshTodo();
        partial void OnBriefExpandedChanged(bool value) => RefreshTodo();
        partial void OnNotesBusyChanged(bool value) => RefreshTodo();
        partial void OnRepliesChanged(List<ClientMessageRow> value) => RefreshTodo();
        partial void OnMissedCallsChanged(List<MissedCall> value) => RefreshTodo();
        partial void OnNoResponsibleChanged(bool value) => RefreshTodo();
        partial void OnDifferencesChanged(List<OpenDifference> value) => RefreshTodo();
        partial void OnCloudWarningChanged(string? value) => RefreshTodo();

        private void RefreshTodo()
        {
            // NotBrokenDown is static: a shift that failed is not retried until the program
            // restarts.
            if (_applying) return;
            var sections = new List<TodoSection>();

            if (HasBriefNotes)
            {
                var title = "Заметки смены" + (string.IsNullOrWhiteSpace(Brief!.NotesFrom) ? "" : " " + Brief.NotesFrom);
                // There are two shapes. Notes already broken into lines show one item per line,
                // with the raw text as the footer. Otherwise the raw notes form a single item,
                // with a busy note while they are being broken down. Both get the "Принял" action.
                sections.Add((Brief.Lines.Count > 0
                    ? new TodoSection(title, Brief.Lines.Count,
                        [.. Brief.Lines.Select(n => new BriefNoteRow(n, ChooseNoteOrderAsync)).Select(n => new TodoItem(n.Glyph, n.Tone, n.Title, n.Detail, n.HasOrder ? "Открыть" : null, OpenNoteOrderCommand, n, null, null, n))], null, null, null, "Как записано: " + Brief.Notes)
                    : new TodoSection(title, 1, [new TodoItem("\uE70B", "Plain", Brief.Notes, null, null, null)], null, null, null, NotesBusy ? "Раскладываю заметки по делам и нарядам… до минуты" : null)) with
                {
                    Action = "Принял",
                    Do = AcceptNotesCommand,
                    ActionHint = "Прочитал, убрать с Главной. Если заметки дополнят, они появятся снова. Все заметки остаются в Деньги → Смены",
                });
            }

            var cash = new List<TodoItem>();
            if (NoResponsible) cash.Add(new TodoItem("\uE7BA", "Bad", "Не назначен ответственный за кассу", "Без него расхождения при пересменке некому разобрать", "Назначить…", GoToEmployeesCommand));
            cash.AddRange(Differences.Select(d => new TodoItem("\uE8C7", "Bad", d.Text, "Расхождение: ждёт ответственного", "Разобрать", ResolveDifferenceCommand, d)));
            if (cash.Count > 0) sections.Add(new TodoSection("Касса", cash.Count, cash));

            // Without a brief there are no brief rows, so both the message and car parts stay
            // empty.
            var briefRows = Brief?.Mine.Concat(Brief.Today).Select(i => new BriefRow(i)).ToList() ?? [];

            // Who is waiting for a call back: the missed calls first, then the replies from the site,
            // then the messages of the brief whose number is not on the missed list already.
            var numbers = MissedCalls.Select(m => m.Call.Number).ToHashSet();
            var call = MissedCalls.Select(m => new TodoItem("\uE717", "Warning", m.Who, m.Detail, "Перезвонить", CallBackCommand, m, DismissMissedCommand, "Убрать — перезвонили по-другому")).ToList();
            call.AddRange(Replies.Select(r => new TodoItem("\uE8BD", "Warning", r.Client ?? "Не клиент сервиса", $"{r.Message.Text}, {r.Message.CreatedAt:dd.MM в HH:mm}", "Перезвонить", CallBackReplyCommand, r, DismissReplyCommand, "Убрать — разобрались")));
            // A brief message whose phone is already in the missed calls is skipped, so the same
            // person is not listed twice. A null phone is looked up as an empty string.
            call.AddRange(briefRows.Where(r => r.Item.Kind == BriefKind.Message && !numbers.Contains(r.Item.Phone ?? ""))
                .Select(r => new TodoItem(r.Glyph, r.Tone, r.Title, r.Detail, r.Action, BriefActionCommand, r)));
            if (call.Count > 0) sections.Add(new TodoSection("Перезвонить", call.Count, call));

            // The cars of the brief, folded when the employee has folded them today.
            var others = briefRows.Where(r => r.Item.Kind != BriefKind.Message)
                .Select(r => new TodoItem(r.Glyph, r.Tone, r.Title, r.Detail, r.Action, BriefActionCommand, r))
                .ToList();
            if (others.Count > 0)
            {
                // When folded, the section keeps its count but shows no items, so the total on the
                // tab does not change when it is folded.
                sections.Add(new TodoSection("Машины", others.Count,
                    BriefExpanded ? others : [], Brief?.LastShift is { } last ? $"с вашей смены {last:dd.MM}" : null,
                    BriefExpanded ? "Свернуть" : "Показать", ToggleBriefCommand));
            }

            // Copies kept only on this computer.
            if (CloudWarning is not null)
                sections.Add(new TodoSection("Программа", 1, [new TodoItem("\uE753", "Warning", "Копии только на этом компьютере", "Сломается диск — пропадут и копии", "Указать облако…", ChooseCloudFolderCommand)]));

            // The list is replaced only when it actually differs, so an unchanged to-do list is
            // not rebuilt on screen.
            if (!SameTodo(TodoSections, sections)) TodoSections = sections;
            var count = sections.Sum(s => s.Count);
            // Null rather than "0", so the tab shows no number when nothing remains.
            TodoCount = count == 0 ? null : count.ToString(Ru);
            HasTodo = sections.Count > 0;
        }

        private static bool SameTodo(IReadOnlyList<TodoSection> a, IReadOnlyList<TodoSection> b)
            => a.Count == b.Count && a.Zip(b).All(p => p.First.Title == p.Second.Title && p.First.Count == p.Second.Count
                && p.First.Note == p.Second.Note && p.First.Toggle == p.Second.Toggle && p.First.Foot == p.Second.Foot && Rows.SameList(p.First.Items, p.Second.Items));

        /// <summary>
        /// The key is kept per employee, so folding is personal.
        /// </summary>
        private string BriefKey => $"Home.BriefCollapsed.{_session.EmployeeId}";

        private async Task<(ShiftBrief? Brief, bool Expanded)> BriefDataAsync()
        {
            // An office computer or a session without an employee gets no brief and keeps the
            // current folding.
            if (_session.IsOfficePc || _session.EmployeeId is not > 0) return (null, BriefExpanded);
            var data = await _briefs.ForAsync(_session.EmployeeId.Value);
            var saved = await _settings.GetAsync(BriefKey);
            // Folded only if the stored date is today. Folding done yesterday opens again today.
            return (data, saved != _clock.Now.ToString("yyyy-MM-dd"));
        }

        private void ApplyBrief((ShiftBrief? Brief, bool Expanded) data)
        {
            // Brief is assigned only when it differs, because assigning it triggers RefreshTodo.
            if (!Rows.Same(Brief, data.Brief)) Brief = data.Brief;
            BriefExpanded = data.Expanded;
            // Notes that have text but no lines yet are broken down in the background. This is not
            // awaited.
            if (Brief is { Notes: not null, Lines.Count: 0, NotesShiftId: { } shift }) _ = BreakDownNotesAsync(shift);
        }

        /// <summary>
        /// The assistant breaks the notes of the other shift down into tasks.
        /// A shift it has failed on is not tried again.
        /// </summary>
        private async Task BreakDownNotesAsync(int shiftId)
        {
            // NotesBusy keeps two runs from overlapping, and a shift that failed before is
            // skipped.
            if (NotesBusy || NotBrokenDown.Contains(shiftId)) return;
            try
            {
                // The second call is made only when the first returns null and CanBreakDownAsync
                // allows it. NotesBusy is shown only for that second call.
                var ready = await _shiftNotes.BreakDownAsync(shiftId);
                if (ready is null)
                {
                    if (!await _shiftNotes.CanBreakDownAsync()) return;
                    NotesBusy = true;
                    await _shiftNotes.BreakDownAsync(shiftId, true);
                }

                // The brief is reloaded only if it still shows the same shift. A newer brief
                // loaded in the meantime is left alone.
                if (Brief?.NotesShiftId == shiftId && _session.EmployeeId is { } employee)
                    Brief = await _briefs.ForAsync(employee);
            }
            catch (ServiceException reason)
            {
                // Recorded so the same shift is not tried again while the program runs.
                NotBrokenDown.Add(shiftId);
                Log.Information("The notes of the shift are not broken down: {Reason}", reason.Message);
            }
            finally
            {
                // Cleared in every case, including a return before the flag was set.
                NotesBusy = false;
            }
        }

        /// <summary>
        /// The employee picks the order when the assistant has attached a note to the wrong one.
        /// </summary>
        private async Task ChooseNoteOrderAsync(BriefNoteRow row, int orderId)
        {
            if (Brief?.NotesShiftId is not { } shift || _session.EmployeeId is not { } employee) return;
            try { await _shiftNotes.ChooseAsync(shift, row.Note.Index, orderId); }
            catch (ServiceException reason) { Dialogs.Warning(reason.Message); }
            // Reloaded even after a failure, so the screen matches what is stored.
            Brief = await _briefs.ForAsync(employee);
        }

        [RelayCommand]
        private async Task AcceptNotes()
        {
            if (Brief is not { Notes: { } notes } || _session.EmployeeId is not { } employee) return;
            // Cleared locally before saving, so the section disappears at once.
            Brief = Brief with { Notes = null, NoteLines = null };
            await _briefs.AcceptNotesAsync(employee, notes);
        }

        /// <summary>
        /// Opens the order that a note of the other shift is attached to.
        /// </summary>
        [RelayCommand]
        private async Task OpenNoteOrder(BriefNoteRow row)
        {
            if (row.Note.Item.OrderId is not { } id) return;
            await OrderPages.OpenAsync(_orderServices, id);
        }

        [RelayCommand]
        private async Task ToggleBrief()
        {
            BriefExpanded = !BriefExpanded;
            // Stores today's date when folded and an empty string when open. This is what
            // BriefDataAsync compares with.
            await _settings.SetAsync(BriefKey, BriefExpanded ? "" : _clock.Now.ToString("yyyy-MM-dd"));
        }

        [RelayCommand]
        private async Task BriefAction(BriefRow? row)
        {
            if (row?.Item is not { } item) return;

            switch (item.Kind)
            {
                // A message with a phone calls it. Any other item with an order, including a
                // message with no phone, opens the order. Low stock goes to the stock page.
                // Anything else does nothing.
                case BriefKind.Message when !string.IsNullOrEmpty(item.Phone):
                    _phone.Call(item.Phone, row.Item.ClientName, Application.Current.MainWindow);
                    break;
                case var _ when item.OrderId is { } id:
                    await OrderPages.OpenAsync(_orderServices, id);
                    break;
                case BriefKind.LowStock:
                    WeakReferenceMessenger.Default.Send(new NavigateMessage("Склад", 0));
                    break;
            }
        }

        /// <summary>
        /// Opens the summary window.
        /// </summary>
        [RelayCommand]
        private async Task OpenSummary()
        {
            var window = new SummaryWindowViewModel(_summary);
            await window.LoadAsync();
            DocumentWindow.Open(window);
        }

        [ObservableProperty] private List<ClientMessageRow> _replies = [];

        private async Task LoadRepliesAsync()
        {
            if (_session.IsOfficePc) return;
            var current = Replies;
            Replies = Rows.Keep(current, await _messages.RepliesAsync());
        }

        /// <summary>
        /// Calls the client back on the number that he gave in the site, so that no one retypes it.
        /// </summary>
        [RelayCommand]
        private void CallBackReply(ClientMessageRow? reply)
        {
            if (!string.IsNullOrWhiteSpace(reply?.Phone)) _phone.Call(reply.Phone, reply.Client, Application.Current.MainWindow);
        }

        [RelayCommand]
        private async Task DismissReply(ClientMessageRow? reply)
        {
            if (reply is null) return;
            await _messages.HandleAsync(reply.Message.Id);
            await LoadRepliesAsync();
        }

        /// <summary>
        /// The tires and the fleet tiles show only when the workshop keeps them; each adds a column to the counters.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(TileColumns))] private bool _showTires;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(TileColumns))] private bool _showFleet;
        /// <summary>
        /// Between 4 and 6 columns, depending on which optional tiles are shown.
        /// </summary>
        public int TileColumns => 4 + (ShowTires ? 1 : 0) + (ShowFleet ? 1 : 0);

        /// <summary>
        /// What is owed to the fleets, and for how long.
        /// </summary>
        [ObservableProperty] private string? _fleetDebt;
        [ObservableProperty] private bool _fleetDebtIsZero;
        [ObservableProperty] private string? _fleetOverdue;
        [ObservableProperty] private int _fleetContracts;

        private async Task<(bool Show, int Contracts, long Debt, long Overdue)> FleetDataAsync()
        {
            var fleet = _orderServices.Fleet;
            // The fleet tile needs an organisation that is not private, a licence or contracts
            // already in the base, and this computer being the one where contracts are kept.
            var show = !_orderServices.Organizations.IsPrivate
                && (_license.Works("fleet") || await fleet.AnyAsync())
                && (await fleet.PlaceAsync()).Here;
            if (!show) return (false, 0, 0, 0);
            var counters = await fleet.CountersAsync();
            return (true, counters.Contracts, counters.Debt, counters.Overdue);
        }

        private void ApplyFleet((bool Show, int Contracts, long Debt, long Overdue) data)
        {
            ShowFleet = data.Show;
            // When hidden, the old counters are left as they are, since nothing shows them.
            if (!data.Show) return;
            FleetContracts = data.Contracts;
            FleetDebt = Money.FormatShort(data.Debt);
            FleetDebtIsZero = data.Debt == 0;
            FleetOverdue = Money.FormatRubShort(data.Overdue);
        }

        [RelayCommand]
        private static void GoToFleet() => WeakReferenceMessenger.Default.Send(new NavigateMessage("Автопарки", 0));

        /// <summary>
        /// The tires in storage, those whose term ends soon and those overdue.
        /// </summary>
        [ObservableProperty] private int _tiresStored;
        [ObservableProperty] private int _tiresEnding;
        [ObservableProperty] private int _tiresOverdue;
        public string TiresHint => $"Срок кончается: {TiresEnding}, просрочено: {TiresOverdue}";

        private async Task<(bool Show, int Stored, int Ending, int Overdue)> TiresDataAsync()
        {
            var show = _license.Works("tires") || await _tires.AnyStoredAsync();
            if (!show) return (false, 0, 0, 0);
            var counters = await _tires.CountersAsync();
            return (true, counters.Stored, counters.EndingSoon, counters.Overdue);
        }

        private void ApplyTires((bool Show, int Stored, int Ending, int Overdue) data)
        {
            ShowTires = data.Show;
            if (!data.Show) return;
            (_, int stored, int ending, int overdue) = data;
            TiresStored = stored;
            TiresEnding = ending;
            TiresOverdue = overdue;
            // TiresHint is computed from two counters, so it is raised by hand after both are set.
            OnPropertyChanged(nameof(TiresHint));
        }

        [RelayCommand]
        private static void GoToTires() => WeakReferenceMessenger.Default.Send(new NavigateMessage("Хранение шин", 0));

        /// <summary>
        /// The numbers of the client who missed the call, the latest first.
        /// </summary>
        [ObservableProperty]
        private List<MissedCall> _missedCalls = [];

        /// <summary>
        /// Calls the missed call back: it is just calling the client once again.
        /// </summary>
        [RelayCommand]
        private void CallBack(MissedCall? missed)
        {
            if (missed is { Call.Number.Length: > 0 })
                _phone.Call(missed.Call.Number, missed.Call.Client?.Name, Application.Current.MainWindow);
        }

        /// <summary>
        /// Takes the missed call off the list once the client has been called back.
        /// </summary>
        [RelayCommand]
        private async Task DismissMissed(MissedCall? missed)
        {
            if (missed is null) return;
            await _calls.HandleMissedAsync(missed.Call.Id);
            await LoadMissedAsync();
        }

        /// <summary>
        /// Reloads the list right away when a call arrives, instead of waiting for the next entry into the program.
        /// </summary>
        private async Task LoadMissedAsync()
        {
            var missed = await MissedDataAsync();
            if (missed is not null) MissedCalls = Rows.Keep(MissedCalls, missed);
        }

        private async Task<List<MissedCall>?> MissedDataAsync()
        {
            if (_session.IsOfficePc) return null;
            // The title is the client name, or the number, or "Номер скрыт" for an empty number.
            // The number goes in the second field only when a name is shown, so it is not
            // repeated. The detail looks like "сегодня в 14:05 · 3 раза", with the count added
            // only when there is more than one call.
            return (await _calls.MissedAsync()).Select(m => new MissedCall(m.Call,
                m.ClientName ?? (m.Call.Number.Length > 0 ? m.Call.Number : "Номер скрыт"),
                m.ClientName is null ? null : m.Call.Number,
                $"{(m.Call.StartedAt.Date == _clock.Now.Date ? "сегодня" : m.Call.StartedAt.ToString("dd.MM"))} в {m.Call.StartedAt:HH:mm}" + (m.Times > 1 ? $" · {m.Times} раза" : ""))).ToList();
        }

        /// <summary>
        /// Nobody is responsible for the cash desk.
        /// </summary>
        [ObservableProperty]
        private bool _noResponsible;

        /// <summary>
        /// The differences of the past days, the money of which nobody has decided how to handle yet.
        /// </summary>
        [ObservableProperty]
        private List<OpenDifference> _differences = [];

        [RelayCommand]
        private async Task ResolveDifference(OpenDifference? difference)
        {
            if (difference is null) return;

            var active = (await _employees.GetAllAsync()).Where(e => e.IsActive).ToList();
            var window = new CashDifferenceReviewViewModel(_cashDifferences, difference, active, await _employees.ResponsibleAsync());
            if (EditDialog.Open(window)) await LoadAsync();
        }

        [RelayCommand]
        private static void GoToEmployees() => WeakReferenceMessenger.Default.Send(new NavigateMessage("Справочники", ReferencesPageViewModel.EmployeesTab));

        /// <summary>
        /// Who is on the shift today; a click on the tile edits it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HeadSummary))]
        private string? _onShiftText;

        /// <summary>
        /// The line that recalls the day beside the greeting; the shift and the cash desk hang beneath it.
        /// </summary>
        public string HeadSummary => DateText + " · " + (OnShiftText?.StartsWith("по графику", StringComparison.Ordinal) == true ? OnShiftText : "в смене " + OnShiftText);

        [RelayCommand]
        private async Task EditShift()
        {
            var today = _clock.Now.Date;
            var onShift = (await _shifts.OnShiftAsync(today)).Select(e => e.Id).ToHashSet();
            var window = new TodayShiftViewModel(_shifts, today,
                [.. (await _employees.GetAllAsync()).Where(e => e.IsActive).Select(e => new TodayShiftRow(e, onShift.Contains(e.Id)))]);
            if (EditDialog.Open(window)) await LoadAsync();
        }

        public string Greeting => string.IsNullOrWhiteSpace(_session.EmployeeName) ? "Здравствуйте!" : "Здравствуйте, " + PersonNames.Polite(_session.EmployeeName) + "!";

        public string DateText
        {
            get
            {
                var date = _clock.Now.ToString("dddd, d MMMM", Ru);
                // The ru-RU weekday is lower case, so the first letter is raised: "понедельник, …"
                // becomes "Понедельник, …".
                return char.ToUpper(date[0], Ru) + date[1..];
            }
        }

        [ObservableProperty]
        private string? _lastBackupText;

        [ObservableProperty]
        private string? _cloudWarning;

        [ObservableProperty]
        private int _openOrders;

        [ObservableProperty]
        private int _paidOrders;

        [ObservableProperty]
        private int _waitingParts;

        [ObservableProperty]
        private int _toOrder;

        [ObservableProperty]
        private int _todayAppointments;

        [ObservableProperty]
        private string? _nextAppointmentText;

        [ObservableProperty]
        private List<HomeRecord> _records = [];

        [ObservableProperty]
        private List<WorkOrderListItem> _orders = [];

        public async Task LoadAsync()
        {
            var now = _clock.Now;
            // Everything is read before anything is applied, so the page changes in a single step
            // and not while the queries are still running.
            var tiresData = await TiresDataAsync();
            var fleetData = await FleetDataAsync();
            // The office computer does not handle the replies from the site.
            var replies = _session.IsOfficePc ? null : await _messages.RepliesAsync();
            var briefData = await BriefDataAsync();
            var team = await _shifts.OnShiftAsync(now.Date);
            var responsible = await _employees.ResponsibleAsync();
            var open = await _cashDifferences.OpenAsync();
            var missed = await MissedDataAsync();
            var counters = await _workOrders.CountersAsync();
            var toOrder = await _reorder.CountAsync();
            var today = await _appointments.ListAsync(now.Date, now.Date.AddDays(1));
            // Appointments without an order are dropped, and each order is loaded once even if
            // several records point to it.
            var todayIds = today.Select(a => a.WorkOrderId).OfType<int>().Distinct().ToList();

            // The orders behind today's records, in the order of the records.
            List<WorkOrderListItem> todayOrders = todayIds.Count == 0 ? [] : (await _workOrders.ListAsync(
                new WorkOrderFilter(DateTime.MinValue, DateTime.MaxValue, Ids: todayIds)))
                .OrderBy(o => o.RecordTodayStart ?? DateTime.MaxValue)
                .ThenBy(o => o.Order.Id)
                .ToList();

            var noCloud = string.IsNullOrWhiteSpace(await _settings.GetAsync("Backup.CloudFolder"))
                && !(await _yandex.StateAsync()).Connected;
            var backup = _backups.List().FirstOrDefault();

            _applying = true; // one refresh instead of one per notification
            ApplyTires(tiresData);
            ApplyFleet(fleetData);
            if (replies is not null) Replies = Rows.Keep(Replies, replies);
            ApplyBrief(briefData);
            OnShiftText = team.Count == 0 ? "по графику никого нет — отметьте, кто вышел" : string.Join(", ", team.Select(e => PersonNames.Short(e.FullName)));
            NoResponsible = responsible is null;
            Differences = Rows.Keep(Differences, open);
            if (missed is not null) MissedCalls = Rows.Keep(MissedCalls, missed);
            OpenOrders = counters.Open;
            PaidOrders = counters.Paid;
            WaitingParts = counters.WaitingParts;
            ToOrder = toOrder;
            TodayAppointments = today.Count;
            // The first appointment in list order that starts after now.
            var next = today.FirstOrDefault(a => a.Start > now);
            NextAppointmentText = next is null ? null : $"ближайшая в {next.Start:HH:mm}";
            Records = Rows.Keep(Records, today.Select(a => RecordLine(a, now)).ToList());
            Orders = Rows.Keep(Orders, todayOrders);
            LastBackupText = backup is null ? "Копий ещё нет." : $"Последняя копия: {backup.CreatedAt:dd.MM.yyyy HH:mm} ({backup.KindCaption.ToLowerInvariant()}).";
            CloudWarning = noCloud ? "Копии сейчас хранятся только на этом компьютере. Сломается диск — пропадут и копии. Укажите облако — копии будут уходить и туда." : null;
            _applying = false;
            // Runs once after _applying is cleared, making up for the refreshes that were skipped
            // during the batch.
            RefreshTodo();
            // Not awaited: the morning summary never holds up the page.
            _ = LoadMorningAsync();

            // The handler is added only once per page instance. A weak event keeps the phone link
            // from holding the page alive. Errors are logged inside the async lambda because
            // nothing awaits it.
            if (_listening) return;
            _listening = true;
            // A call that comes while the page is open refreshes the missed calls.
            WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(_phone, nameof(PhoneLinkUi.CallsChanged),
                async (_, _) => { try { await LoadMissedAsync(); } catch (Exception reason) { Log.Warning(reason, "Missed calls were not reloaded"); } });
        }

        private static HomeRecord RecordLine(Appointment a, DateTime now)
        {
            var clientName = a.Client?.Name ?? a.ClientName;
            var car = a.Car?.Title ?? a.CarText;
            var who = !string.IsNullOrWhiteSpace(clientName) ? clientName : !string.IsNullOrWhiteSpace(car) ? car : "Без клиента";
            var detail = string.Join(" · ", new[] { who == car ? null : car, a.Reason }.Where(t => !string.IsNullOrWhiteSpace(t)));
            // A record is finished once its end has passed, and current while now is in [Start,
            // End).
            return new HomeRecord(a, $"{a.Start:HH:mm}–{a.End:HH:mm}", who, detail.Length == 0 ? null : detail, a.End <= now, a.Start <= now && now < a.End);
        }

        [RelayCommand]
        private async Task ChooseCloudFolder()
        {
            var folder = BackupSettingsViewModel.AskCloudFolder(null);
            if (folder is null) return;
            await _settings.SetAsync("Backup.CloudFolder", folder);
            CloudWarning = null;
        }

        [RelayCommand]
        private async Task NewRecord()
        {
            await CallActions.BookAsync(null, "");
            await LoadAsync();
        }

        [RelayCommand]
        private static void Go(string? section)
        {
            WeakReferenceMessenger.Default.Send(new NavigateMessage(section, 0));
        }

        [RelayCommand]
        private static void GoToShortages() => WeakReferenceMessenger.Default.Send(new NavigateMessage("Склад", StockPageViewModel.ShortagesTab));

        /// <summary>
        /// Opens the record on the calendar.
        /// </summary>
        [RelayCommand]
        private static void OpenRecord(HomeRecord? record)
        {
            if (record is null) return;
            WeakReferenceMessenger.Default.Send(new NavigateMessage("Запись", 0, new AppointmentRef(record.Appointment.Start.Date, record.Appointment.Id)));
        }

        [RelayCommand]
        private Task OpenOrder(WorkOrderListItem? item) => item is null ? Task.CompletedTask : OrderPages.OpenAsync(_orderServices, item.Order.Id);

        [RelayCommand]
        private async Task NewOrder()
        {
            var picked = await ClientSelectViewModel.PickWithCarAsync(_orderServices.Clients);
            if (picked is null) return;
            await OrderPages.OpenAsync(_orderServices, null, picked.Value.Client, null, picked.Value.CarId);
        }

        /// <summary>
        /// The morning sentences prepared at night, the hiding of the card, and whether the card is wide open.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMorning), nameof(MorningLine), nameof(MorningNote))]
        private MorningSummary? _morning;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMorning), nameof(MorningLine))]
        private bool _morningBusy;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMorning))]
        private bool _morningHidden;

        /// <summary>
        /// Hidden for limited sessions and when hidden for today. While writing it shows even
        /// before a summary exists.
        /// </summary>
        public bool ShowMorning => !_session.IsLimited && !MorningHidden && (Morning is not null || MorningBusy);

        /// <summary>
        /// The first sentence of the note beside the header of the card - visible when the card is folded and the expander chevron stays.
        /// </summary>
        public string MorningLine => MorningBusy ? "Пишу утреннюю сводку… обычно до минуты" : "Утренняя сводка: " + Morning?.Sentences.FirstOrDefault();

        [ObservableProperty, NotifyPropertyChangedFor(nameof(MorningToggleText))]
        private bool _morningExpanded;

        public string MorningToggleText => MorningExpanded ? "Свернуть" : "Развернуть";

        [RelayCommand] private void ToggleMorning() => MorningExpanded = !MorningExpanded;

        /// <summary>
        /// The note under the sentences: the writer, the time, what the checker dropped out.
        /// </summary>
        public string? MorningNote => Morning is { } m
            ? $"Написал ИИ-помощник в {m.At:HH:mm} по цифрам программы; все числа сверены" + (m.Dropped > 0 ? $"; убрано фраз с числами не из программы: {m.Dropped}." : ".")
            : null;

        /// <summary>
        /// Which day the employee hid the sentences on - a setting like any other.
        /// </summary>
        private string MorningKey => $"Home.MorningHidden.{_session.EmployeeId}";

        /// <summary>
        /// Shows the morning summary, and writes it when it is due and not written yet.
        /// </summary>
        private async Task LoadMorningAsync()
        {
            // Limited sessions get no summary, and a write already running elsewhere is not
            // repeated.
            if (_session.IsLimited || _morningWriting) return;
            try
            {
                var hidden = await _settings.GetAsync(MorningKey);
                // Hiding lasts only for the day it was done.
                MorningHidden = hidden == _clock.Now.ToString("yyyy-MM-dd");
                Morning = await _summary.Text.MorningAsync();
                // A summary that is already there, or one that is not due yet, is not written now.
                if (Morning is not null || await _summary.Text.MorningDueAsync() is not { } dueAt || _clock.Now < dueAt) return;
                if (!await _summary.Text.CanWriteAsync()) return;
                _morningWriting = true;
                MorningBusy = true;
                // If preparing returns nothing, whatever summary is stored is shown instead.
                Morning = await _summary.Text.PrepareMorningAsync() ?? await _summary.Text.MorningAsync();
            }
            catch (Exception problem)
            {
                // The model is down or the key ran out; the list of the cards below is still the morning.
                Log.Warning(problem, "The morning summary was not shown");
            }
            finally
            {
                MorningBusy = false;
                _morningWriting = false;
            }
        }

        /// <summary>
        /// Writes the summary anew at the employee's request.
        /// </summary>
        [RelayCommand]
        private async Task RewriteMorning()
        {
            if (_morningWriting) return;
            _morningWriting = true;
            MorningBusy = true;
            // A null answer keeps the summary already shown.
            try { Morning = await _summary.Text.RewriteMorningAsync() ?? Morning; }
            catch (ServiceException reason) { Dialogs.Warning(reason.Message); }
            finally { MorningBusy = false; _morningWriting = false; }
        }

        [RelayCommand]
        private async Task HideMorning()
        {
            MorningHidden = true;
            // Stores today's date, which LoadMorningAsync compares with to keep the card hidden
            // for the rest of the day.
            await _settings.SetAsync(MorningKey, _clock.Now.ToString("yyyy-MM-dd"));
        }

        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    }
}
