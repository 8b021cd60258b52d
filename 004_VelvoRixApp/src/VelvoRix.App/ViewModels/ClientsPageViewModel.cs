/*
 * Backs the clients page: a searchable client list, a card for the selected client (account,
 * advances, calls, cars, owners, order history) and commands to add, edit, import, delete and
 * refund. Selecting a client runs ShowClient, which loads the card pieces one after another.
 * Choosing a car then cascades into ShowOwners and, in car mode, into ShowHistory. Each async
 * loader takes a number from one of three Latest counters before awaiting and checks it with Is
 * afterwards, so a result for a client or car that is no longer selected is dropped. Commands
 * finish by reloading the list with the affected client id so the same client stays selected.
 */
using System;
using System.IO;
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Import;
using VelvoRix.Services.Orders;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public partial class ClientsPageViewModel : ObservableObject, ILoadable, INavigationTarget
{
    private readonly ClientService           _clientService;
    private readonly CarService              _carService;
    private readonly CarCatalogService _catalog;
    private readonly OrderServices           _orderService;
    private readonly CallLogService             _callService;
    private readonly PhoneLinkUi                _phone;
    private readonly AutoDealerImportService    _autoDealer;
    private readonly TableImportService         _tables;
    /// <summary>
    /// Search edits go through this debouncer (300 ms) instead of querying on every keystroke.
    /// </summary>
    private readonly Debouncer _debouncer = new(TimeSpan.FromMilliseconds(300));

    public ClientsPageViewModel(ClientService clients, CarService cars, CarCatalogService catalog,
        OrderServices orders, CallLogService calls, PhoneLinkUi phone, AutoDealerImportService autoDealer, TableImportService tables)
    {
        (_clientService, _carService, _catalog, _orderService) = (clients, cars, catalog, orders);
        (_callService, _phone)          = (calls, phone);
        (_autoDealer, _tables)   = (autoDealer, tables);
    }

    /// <summary>
    /// Separate counters for the card, the history and the owners line, so a stale load of one does
    /// not cancel a newer load of another.
    /// </summary>
    private readonly Latest _card = new(), _history = new(), _owners = new();

    public async Task OpenAsync(object target)
    {
        // Any target other than a ClientRef is treated as a plain page load.
        if (target is not ClientRef wanted) { await LoadAsync(); return; }

        // The unfiltered list may not contain the wanted client. In that case it is looked up by
        // phone, or by name when there is no phone, and the match is put first so it can still be
        // selected.
        var rows = await _clientService.SearchAsync(null);
        if (rows.All(c => c.Client.Id != wanted.Id))
        {
            var client = await _clientService.GetAsync(wanted.Id);
            var found  = (await _clientService.SearchAsync(client.Phone ?? client.Name)).FirstOrDefault(c => c.Client.Id == wanted.Id);
            if (found is not null) rows.Insert(0, found);
        }
        // Clients is assigned before SelectedClient so the selection is searched in the new list;
        // if the wanted client is absent the first row is selected instead.
        Clients        = rows;
        SelectedClient = Clients.FirstOrDefault(c => c.Client.Id == wanted.Id) ?? Clients.FirstOrDefault();
    }

    partial void OnSearchChanged(string? value) => _debouncer.Run(RefreshAsync);

    [ObservableProperty] private List<ClientListItem> _clients = [];

    /// <summary> Показать историю звонков этого клиента. </summary>
    private async Task ShowCallsAsync(int clientId, int? number = null)
    {
        // Calls are not loaded at all when Place.IsOffice is true.
        if (Place.IsOffice) return;
        var rows = await _callService.ForClientAsync(clientId, 100);
        // The list is fetched before the staleness check. When no number is passed (refresh after
        // a phone event or a command), the rows are always applied.
        if (number is not null && !_card.Is(number.Value)) return;
        Calls = rows.Select(c => new CallLine(
            c.Call.StartedAt.ToString("dd.MM.yy HH:mm"),
            CallRow.KindOf(c.Call),
            c.Call.Missed, c.Call.Number,
            CallRow.DurationOf(c.Call),
            c.EmployeeName ?? "")).ToList();

        // The CallsChanged subscription is added only once per view model. Each later event
        // reloads the calls of whichever client is on the card at that moment.
        if (_listening) return;
        _listening = true;
        WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(_phone, nameof(_phone.CallsChanged),
            async (_, _) => { if (Client is { } c) await ShowCallsAsync(c.Id); });
    }
    private bool _listening;

    [ObservableProperty] private string? _search;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCalls), nameof(CallsCount))] private List<CallLine> _calls = [];
    public int CallsCount => Calls.Count;
    public bool HasCalls => Calls.Count > 0;

    [ObservableProperty] private ClientListItem? _selectedClient;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasClient), nameof(TypeCaption), nameof(Requisites))]
    private Client? _client;
    public bool HasClient => Client is not null;
    public string? TypeCaption => Client is { } c ? AuditFormatter.EnumCaption(c.Type) : null;
    /// <summary>
    /// Joins only the parts that exist with three spaces. A client with an INN and no KPP gets just
    /// the INN part, and one with neither gets an empty string, not null.
    /// </summary>
    public string? Requisites  => Client is not { } c ? null :
        string.Join("   ", new[] { c.Inn is null ? null : "ИНН " + c.Inn, c.Kpp is null ? null : "КПП " + c.Kpp }
            .Where(s => s is not null)!);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CarsCountText))]
    private List<Car> _cars = [];

    /// <summary> «(3)» у имени, чтобы сразу было видно, что машин несколько. </summary>
    public string CarsCountText => Cars.Count > 1 ? $" ({Cars.Count})" : "";

    [ObservableProperty] private Car? _selectedCar;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedCarRow))]
    private List<CarRow> _carRows = [];

    /// <summary>
    /// Derived from CarRows by reference to SelectedCar. The setter ignores null and the already
    /// selected car, so a grid writing back the same row does not re-raise car selection.
    /// </summary>
    public CarRow? SelectedCarRow
    {
        get => CarRows.FirstOrDefault(r => ReferenceEquals(r.Car, SelectedCar));
        set { if (value is not null && !ReferenceEquals(value.Car, SelectedCar)) SelectedCar = value.Car; }
    }

    public async Task LoadAsync()
    {
        // The reference is kept because, if the refreshed list leaves the same item selected, the
        // property does not change and OnSelectedClientChanged does not fire. ShowClient is then
        // called by hand so the card is still reloaded.
        var keep = SelectedClient;
        await RefreshAsync();
        if (SelectedClient is not null && ReferenceEquals(keep, SelectedClient))
            ShowClient(SelectedClient.Client.Id);
    }

    /// <summary> По одной букве — список меняется, а клиент на экране остаётся (во время набора номера). </summary>
    private Task RefreshAsync() => ReloadAsync();
    private async Task ReloadAsync(int? selectId = null)
    {
        // An explicit selectId wins over the current selection. This is how commands keep or move
        // to a given client after a reload.
        var keep   = selectId ?? SelectedClient?.Client.Id;
        var old    = Clients;
        Clients    = Rows.Keep(old, await _clientService.SearchAsync(Search));
        SelectedClient = Clients.FirstOrDefault(c => c.Client.Id == keep) ?? Clients.FirstOrDefault();
        // When the list comes back empty and nothing was selected before, the setter raises no
        // change, so the card is cleared directly.
        if (SelectedClient is null) ShowClient(null);     // ни одного — карточка и история не остались прежними
    }

    /// <summary> У каждого клиента своя карточка и свой список машин. </summary>
    private async void ShowClient(int? clientId)
    {
        // The number is taken before any await and rechecked after each one. The card loaders
        // receive it and skip their updates once a newer client has been chosen.
        var number = _card.Next();           // пока выбирали, успели выбрать другого — этот не показываем
        // A null id clears every part of the card, including calls and history, in one step.
        if (clientId is not int id) { Client = null; Cars = []; CarRows = []; History = []; Calls = []; return; }

        var client = await _clientService.GetAsync(id);
        if (!_card.Is(number)) return;
        Client = client;
        // Account, advances and calls load in sequence, each with its own staleness check, before
        // the cars are fetched.
        await ShowAccountAsync(id, number);
        await ShowAdvancesAsync(id, number);
        await ShowCallsAsync(id, number);

        // The previously selected car is matched by Id because the freshly loaded cars are new
        // objects. If the id is not among them, the first car is selected.
        var keepCar = SelectedCar?.Id;
        var owned = await _clientService.GetOwnedCarsAsync(id);
        if (!_card.Is(number)) return;
        Cars    = owned.Select(o => o.Car).ToList();
        CarRows = owned.Select(o => new CarRow(o.Car, o.Since)).ToList();
        SelectedCar = Cars.FirstOrDefault(c => c.Id == keepCar) ?? Cars.FirstOrDefault();
        if (SelectedCar is null) OwnersText = null;     // иначе на карточке от прошлой машины
        // In client mode ShowHistory runs here. In car mode it runs from OnSelectedCarChanged when
        // the car selection changes.
        if (!HistoryOfCar) ShowHistory();
    }

    partial void OnSelectedClientChanged(ClientListItem? value) => ShowClient(value?.Client.Id);

    [ObservableProperty] private string? _ownersText;
    partial void OnSelectedCarChanged(Car? value)
    {
        // SelectedCarRow is computed from SelectedCar, so its change has to be raised manually.
        OnPropertyChanged(nameof(SelectedCarRow));
        ShowOwners(value);
        if (HistoryOfCar) ShowHistory();
    }

    private async void ShowOwners(Car? car)
    {
        var number = _owners.Next();
        if (car is null) { OwnersText = null; return; }
        var list = await _carService.GetOwnersAsync(car.Id);
        if (!_owners.Is(number)) return;
        // A car with zero or one owner shows no line. Open ownerships (To is null) read as "since
        // From", closed ones as a From…To range, joined with semicolons.
        OwnersText = list.Count <= 1 ? null
            : "Владельцы: " + string.Join(";  ", list.Select(o => o.To is null
                ? $"{o.ClientName} — с {o.From:dd.MM.yyyy}"
                : $"{o.ClientName} — {o.From:dd.MM.yyyy}…{o.To:dd.MM.yyyy}"));
    }

    public int HistoryCount => History.Count;
    [ObservableProperty] private WorkOrderListItem? _selectedOrder;

    [ObservableProperty] private string? _historySummary;

    // ---- авансы клиента ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAdvances), nameof(AdvanceCaption))]
    private long _advanceBalance;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancesCount))]
    private List<Payment> _advances = [];
    public int AdvancesCount => Advances.Count;
    /// <summary>
    /// Any non-zero balance counts, negative included, not only a positive one.
    /// </summary>
    public bool HasAdvances => AdvanceBalance != 0;

    public string AdvanceCaption =>
        Client?.Type == ClientType.Company ? "Предоплата по безналу на балансе (ляжет на следующие наряды)"
                                        : "Аванс на балансе (принят раньше)";

    [ObservableProperty] private string? _accountText;

    [ObservableProperty] private ClientAccount? _account;

    [ObservableProperty] private string? _aheadText;

    private async Task ShowAccountAsync(int clientId, int? number = null)
    {
        // Both queries finish before the staleness check. Calls from the refund and cancel
        // commands pass no number and always apply.
        var account = await _orderService.Payments.ClientAccountAsync(clientId);
        var balance = await _orderService.Payments.ClientBalanceAsync(clientId);
        if (number is not null && !_card.Is(number.Value)) return;
        Account    = account;
        AheadText  = balance > 0 ? "Предоплата на балансе: " + Money.FormatRubShort(balance) : null;
        // With zero orders the text is only "no orders", followed by a prepayment suffix when the
        // balance is positive.
        AccountText = (account.Orders == 0 ? "нарядов нет"
                : $"нарядов {account.Orders} на {Money.FormatRub(account.Total)} · оплачено {Money.FormatRub(account.Paid)} · остаток {Money.FormatRub(account.Rest)}")
            + (balance > 0 ? " · предоплата " + Money.FormatRub(balance) : "");
    }

    [ObservableProperty] private Payment? _selectedAdvance;

    [RelayCommand] private async Task NewOrder()
    {
        if (Client is not { } client) return;
        // The selected car may be null, in which case the order opens without a car.
        await OrderPages.OpenAsync(_orderService, null, client, SelectedCar);
    }

    [RelayCommand] private async Task OpenOrder()
    {
        if (SelectedOrder is { } row) await OrderPages.OpenAsync(_orderService, id: row.Order.Id);
        else Dialogs.Warning("Выберите наряд в истории.");
    }

    // ---- обычная часть: добавить / изменить / к другому клиенту / удалить ----

    [ObservableProperty] private string? _importStatus;

    [RelayCommand] private async Task Import()
    {
        var dlg = new OpenFileDialog { Title = "Клиенты из файла Excel", Filter = "Таблицы Excel (*.xlsx;*.xls)|*.xlsx;*.xls" };
        if (dlg.ShowDialog() != true) return;

        TableFile table;
        // The workbook is read on a thread pool thread. A ServiceException while reading ends the
        // import with a warning.
        try { table = await Task.Run(() => TableImportService.ReadClients(dlg.FileName)); }
        catch (ServiceException ex) { Dialogs.Warning(ex.Message); return; }

        // A file whose headers match the dealer format goes through the dedicated importer instead
        // of the column-mapping dialog.
        if (AutoDealerClientReader.IsItsHeader(table.Columns.Select(c => c.Header)))
        { await ImportAutoDealerAsync(dlg.FileName); return; }
        var model = TableImportViewModel.Clients(_tables, table);
        if (!EditDialog.Open(model) || model.Result is not { } result) return;
        // The search is cleared so the reload shows the whole list, imported clients included.
        Search = null;
        await ReloadAsync();
        TableImportViewModel.ShowResult(result);
    }

    private async Task ImportAutoDealerAsync(string path)
    {
        if (!Dialogs.Confirm($"Загрузить клиентов и их автомобили из файла «{Path.GetFileName(path)}»?\n\nПеред загрузкой программа сделает копию базы. Кто уже есть в программе, второй раз не добавится.")) return;

        AutoDealerImportResult result;
        // The Progress object is created on the UI thread, so its callbacks set ImportStatus
        // there. The finally clears the status on success and on failure alike.
        try { result = await _autoDealer.ImportAsync(path, new Progress<string>(text => ImportStatus = text)); }
        catch (ServiceException ex) { Dialogs.Warning(ex.Message); return; }
        finally { ImportStatus = null; }

        Search = null;
        await ReloadAsync();

        // Choose returns the index of the pressed button. Index 1 is the second button, which
        // opens the report with the shell's associated program.
        if (Dialogs.Choose(AutoDealerImportService.Summary(result)
            + (result.Problems.Count > 0 ? $"\n\nЗамечаний: {result.Problems.Count} — они в отчёте." : "")
            + $"\n\nОтчёт: {result.ReportPath}"
            + (result.BackupPath is null ? "" : $"\nКопия базы до загрузки: {result.BackupPath}"),
            ["Готово", "Открыть отчёт"]) == 1)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.ReportPath) { UseShellExecute = true });
    }

    [RelayCommand] private async Task AddClient()
    {
        var editor = new ClientEditorViewModel(_clientService, null);
        if (!EditDialog.Open(editor) || editor.Saved is not { } saved) return;
        Search = null;          // только что добавленного не нашли бы по прежнему поиску
        // Reloading with the new id selects the new client before the car editor opens for it.
        await ReloadAsync(saved.Id);
        await AddCarFor(saved);     // почти всегда сразу за клиентом приезжает машина
    }

    [RelayCommand] private async Task EditClient()
    {
        if (Client is not { } client) return;
        // The client is re-read from the service so the editor gets a fresh copy rather than the
        // object bound to the card.
        if (EditDialog.Open(new ClientEditorViewModel(_clientService, await _clientService.GetAsync(client.Id)))) await ReloadAsync(client.Id);
    }

    [RelayCommand] private async Task DeleteClient()
    {
        if (Client is not { } client) return;
        if (!Dialogs.Confirm($"Удалить клиента «{client.Name}»? Его можно будет вернуть из корзины.")) return;
        await _clientService.DeleteAsync(client.Id);
        // The deleted id is no longer in the results, so the reload falls back to the first
        // client.
        await RefreshAsync();
    }

    [RelayCommand] private Task AddCar() => Client is { } client ? AddCarFor(client) : Task.CompletedTask;

    private async Task AddCarFor(Client client)
    {
        if (EditDialog.Open(await CarEditorViewModel.CreateAsync(_carService, _catalog, client, null))) await ReloadAsync(client.Id);
    }

    [RelayCommand] private async Task EditCar()
    {
        // Edit, transfer and delete all need both a client and a selected car, and warn otherwise.
        if (Client is not { } client || SelectedCar is not { } car) { Dialogs.Warning("Выберите автомобиль."); return; }
        if (EditDialog.Open(await CarEditorViewModel.CreateAsync(_carService, _catalog, client, await _carService.GetAsync(car.Id)))) await ReloadAsync(client.Id);
    }

    [RelayCommand] private async Task TransferCar()
    {
        if (Client is not { } client || SelectedCar is not { } car) { Dialogs.Warning("Выберите автомобиль."); return; }
        var picker = new ClientPickerViewModel(_clientService, _carService, car, client.Id);
        // The picker's list is loaded before the dialog opens. After a transfer the reload keeps
        // the current client, whose car list no longer contains the car.
        await picker.LoadAsync();
        if (EditDialog.Open(picker)) await ReloadAsync(client.Id);
    }

    [RelayCommand] private async Task DeleteCar()
    {
        if (Client is not { } client || SelectedCar is not { } car) { Dialogs.Warning("Выберите автомобиль."); return; }
        if (!Dialogs.Confirm($"Удалить автомобиль «{car.Title}»? Его можно будет вернуть из корзины.\n\nЕсли машину продали, лучше «Сменить владельца» — история ремонтов останется с машиной.")) return;
        await _carService.DeleteAsync(car.Id);
        await ReloadAsync(client.Id);
    }


    [ObservableProperty] private bool _historyOfCar;
    /// <summary>
    /// Switching between client and car history reloads it at once.
    /// </summary>
    partial void OnHistoryOfCarChanged(bool value) => ShowHistory();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HistoryCount))] private List<WorkOrderListItem> history = [];
    private async void ShowHistory()
    {
        var number = _history.Next();       // выбирали клиента — пришла история прежнего
        // The && binds tighter, so history is cleared in two cases: when car mode has no car, or
        // when there is no client at all.
        if (HistoryOfCar && SelectedCar is null || Client is null)
        { History = []; HistorySummary = null; return; }
        // Car mode queries by car id and therefore includes orders from earlier owners. Client
        // mode queries by client id.
        var history = HistoryOfCar
            ? await _orderService.Orders.HistoryAsync(carId: SelectedCar!.Id)
            : await _orderService.Orders.HistoryAsync(clientId: Client!.Id);
        if (!_history.Is(number)) return;
        History = history;

        // Only closed orders count as conducted for the total and the last visit. Each visit date
        // is ClosedAt, or the order date when ClosedAt is empty. For example, 3 orders with 2
        // closed at 1000 and 500 give "3 orders, 2 conducted for 1500" plus the later of their
        // dates.
        var conducted = History.Where(h => h.Order.Status == WorkOrderStatus.Closed).ToList();
        HistorySummary = History.Count == 0 ? "Нарядов ещё не было."
            : conducted.Count == 0 ? $"Нарядов: {History.Count}, проведённых пока нет."
            : $"Нарядов: {History.Count}, проведено {conducted.Count} на {Money.FormatRub(conducted.Sum(h => h.Order.Total))}. Последний визит: {conducted.Max(h => h.Order.ClosedAt ?? h.Order.Date):dd.MM.yyyy}.";
    }

    /// <summary> Баланс нужен на карточке — он же потом решит, сколько вернуть. </summary>
    private async Task ShowAdvancesAsync(int clientId, int? number = null)
    {
        var balance = await _orderService.Payments.ClientBalanceAsync(clientId);
        var advances = await _orderService.Payments.AdvancesAsync(clientId);
        // Balance and list are both fetched before the check, so a stale client's data never
        // overwrites the current card.
        if (number is not null && !_card.Is(number.Value)) return;
        AdvanceBalance = balance;
        Advances = advances;
    }

    [RelayCommand] private async Task RefundAdvance()
    {
        if (Client is not { } client) return;
        // Only a positive balance can be refunded. The balance is passed to the editor as the
        // available amount.
        if (AdvanceBalance <= 0) { Dialogs.Warning("На балансе клиента нет аванса."); return; }

        var model   = new AdvanceEditorViewModel(_orderService.Payments, client,
            await _orderService.Payments.CashAccountsAsync(), AdvanceBalance);
        if (!EditDialog.Open(model)) return;
        // The follow-up receives the saved payment id, or null when nothing was saved. Any text it
        // returns is shown to the user.
        var check = await KktUi.AfterAsync(model.Saved?.Id);
        if (check is not null) Dialogs.Info(check);
        // Reloaded without a number, so these updates are applied even if the card changed
        // meanwhile.
        await ShowAdvancesAsync(client.Id);
        await ShowAccountAsync(client.Id);
    }

    [RelayCommand] private async Task CancelAdvance()
    {
        // Only a selected, not yet canceled payment can be removed.
        if (Client is not { } client || SelectedAdvance is not { IsCanceled: false } payment)
        { Dialogs.Warning("Выберите действующую строку в списке авансов."); return; }
        if (payment.Kind == PaymentKind.AdvanceOffset) { Dialogs.Warning($"Зачёт удаляют в наряде № {payment.WorkOrderId}, на вкладке «Оплаты»."); return; }

        // The service may refuse deletion with a reason, which is shown and stops the command.
        var problem = await _orderService.Payments.WhyNotDeleteAsync(payment.Id);
        if (problem is not null) { Dialogs.Warning(problem); return; }

        // The dialog's submit calls CancelAsync with the entered reason. The amount in the title
        // is shown without its sign.
        var model = new NameEditorViewModel(
            "Удаление: " + payment.Title + " на " + Money.FormatRub(Math.Abs(payment.Amount)),
            "Причина удаления * (попадёт в журнал денег)",
            null,
            editor => _orderService.Payments.CancelAsync(payment.Id, editor.Name)) { SubmitText = "Удалить" };
        if (!EditDialog.Open(model)) return;
        var check = await KktUi.AfterAsync(payment.Id);
        if (check is not null) Dialogs.Info(check);
        await ShowAdvancesAsync(client.Id);
        await ShowAccountAsync(client.Id);
    }
}
