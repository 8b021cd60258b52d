/*
 * Drives the fleet page: a filtered list of organization contracts and, for the chosen contract,
 * its orders, cars, payments and closing documents. The filter properties feed RefreshAsync, which
 * rebuilds the rows and the money summary and then restores the previous selection. Each change of
 * Selected triggers LoadDetailsAsync, which loads the four detail lists for the same period and
 * drops results that arrive after a newer load has started. Most commands open a dialog, call a
 * fleet or document service and refresh, and run through RunAsync, which turns a cancelled dialog
 * into silence and a ServiceException into a red status.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Licensing;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace VelvoRix.App.ViewModels;

/// <summary>Страница «Автопарки» — договоры с организациями и их закрывающие документы.</summary>
public partial class FleetPageViewModel : ObservableObject, ILoadable
{
    public const string Title = "Автопарки";

    private readonly FleetService _fleet;
    private readonly FleetDocumentService _docs;
    private readonly OrderServices _s;
    private readonly LicenseGate _license;
    /// <summary>
    /// Search typing is passed through this debouncer (350 ms interval) so that a refresh is not
    /// started on every keystroke.
    /// </summary>
    private readonly Debouncer _typing = new(TimeSpan.FromMilliseconds(350));

    private List<ContractRowView> _rows = new();
    private List<ContractOrderView> _orders = new();
    private List<Car> _cars = new();
    private List<ContractPaymentRow> _payments = new();
    private List<FleetDocumentRow> _documents = new();
    /// <summary>
    /// Sequence guard for LoadDetailsAsync: a number is taken before the awaits, and results are
    /// applied only if Is still accepts that number.
    /// </summary>
    private readonly Latest _details = new();

    [ObservableProperty] public partial string? Search { get; set; }
    [ObservableProperty] public partial bool ClosedToo { get; set; }
    [ObservableProperty] public partial DateTime? From { get; set; }
    [ObservableProperty] public partial DateTime? To { get; set; }
    /// <summary>
    /// Text used at the start of the summary, chosen by which ends of the period are set; for
    /// example, only From set gives "с dd.MM.yyyy".
    /// </summary>
    private string PeriodText => (From, To) switch
    {
        (null, null) => "за всё время",
        (var a, null) => $"с {a:dd.MM.yyyy}",
        (null, var b) => $"по {b:dd.MM.yyyy}",
        (var a, var b) => $"за {a:dd.MM.yyyy} — {b:dd.MM.yyyy}"
    };
    [ObservableProperty] public partial List<ContractRowView> Rows { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected)), NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(PayCommand), nameof(InvoiceCommand), nameof(ReconciliationCommand), nameof(AddCarCommand), nameof(MakeMonthlyCommand), nameof(TemplateCommand), nameof(ImportCarsCommand))]
    public partial ContractRowView? Selected { get; set; }

    [ObservableProperty] public partial List<ContractOrderView> Orders { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenOrderCommand))]
    public partial ContractOrderView? SelectedOrder { get; set; }

    [ObservableProperty] public partial List<Car> Cars { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveCarCommand))]
    public partial Car? SelectedCar { get; set; }

    [ObservableProperty] public partial List<ContractPaymentRow> Payments { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelPaymentCommand))]
    public partial ContractPaymentRow? SelectedPayment { get; set; }
    /// <summary>
    /// Only a receipt that is not already cancelled can be removed; any other row keeps the command
    /// disabled.
    /// </summary>
    private bool CanCancelPayment => SelectedPayment is { IsReceipt: true, IsCanceled: false };

    [RelayCommand(CanExecute = nameof(CanCancelPayment))]
    private Task CancelPayment() => RunAsync(async () =>
    {
        var payment = SelectedPayment!;
        // The editor's submit delegate passes the typed reason (e.Name) to CancelPaymentAsync, so
        // the cancellation happens inside the dialog, not after it.
        var editor = new NameEditorViewModel($"Удаление платёжки на {Money.FormatRub(payment.Amount)} от {payment.Date:dd.MM.yyyy}",
            "Причина удаления * (попадёт в журнал денег)", null,
            e => _fleet.CancelPaymentAsync(payment.Id, e.Name)) { SubmitText = "Удалить" };
        // A dismissed dialog throws OperationCanceledException, which RunAsync swallows, so no
        // success status is shown. The same pattern recurs in the other commands.
        if (!EditDialog.Open(editor)) { throw new OperationCanceledException(); }
        await RefreshAsync();
    }, "Платёжка удалена: наряды, которые она оплатила, снова в долге.");

    [ObservableProperty] public partial List<FleetDocumentRow> Documents { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrintDocumentCommand), nameof(XmlCommand))]
    public partial FleetDocumentRow? SelectedDocument { get; set; }

    [ObservableProperty] public partial string? Summary { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial bool IsError { get; set; }

    [ObservableProperty] public partial bool IsMonthly { get; set; }

    public bool HasSelected => Selected != null;
    /// <summary>
    /// The add action depends on the licence gate accepting the "fleet" module.
    /// </summary>
    public bool CanAdd => _license.Works("fleet");
    /// <summary>
    /// Null when adding is allowed or when no "fleet" module is listed; otherwise it holds that
    /// module's refusal text for the UI.
    /// </summary>
    public string? AddHint => CanAdd ? null : _license.Modules.FirstOrDefault(m => m.Module.Id == "fleet")?.Refusal;

    public FleetPageViewModel(FleetService fleet, FleetDocumentService fleetDocs, OrderServices s, LicenseGate license)
    {
        _fleet = fleet;
        _docs = fleetDocs;
        _s = s;
        _license = license;
    }

    public async Task LoadAsync()
    {
        var settings = await _fleet.GetSettingsAsync();
        IsMonthly = settings.Docs == FleetDocsMode.Monthly;
        // CanAdd and AddHint are computed from the licence, not stored, so they are raised by hand
        // here to make bindings re-read them.
        OnPropertyChanged(nameof(CanAdd));
        OnPropertyChanged(nameof(AddHint));
        await RefreshAsync();
    }

    /// <summary>
    /// The command parameter is ignored; it exists only so the command can be bound with an
    /// argument.
    /// </summary>
    [RelayCommand] private Task Refresh(string? a) => RefreshAsync();
    [RelayCommand] private async Task ShowAll() { From = null; To = null; await RefreshAsync(); }

    partial void OnSearchChanged(string? value) => _typing.Run(RefreshAsync);
    /// <summary>
    /// The returned task is not awaited here, so the refresh runs on its own after the checkbox
    /// changes.
    /// </summary>
    partial void OnClosedTooChanged(bool value) => RefreshAsync();
    /// <summary>
    /// Every selection change, including the one made at the end of RefreshAsync, reloads the
    /// detail lists.
    /// </summary>
    partial void OnSelectedChanged(ContractRowView? value) => LoadDetailsAsync();

    private async Task RefreshAsync()
    {
        // The id is captured before Rows is replaced, because the new row objects are built from
        // fresh data.
        var chosen = Selected?.Contract.Id;
        var list = await _fleet.ListAsync(Search, ClosedToo, From, To);
        Rows = list.Select(r => new ContractRowView(r)).ToList();
        // The summary is null for an empty list. Otherwise PeriodText gets a capital first letter,
        // so "за всё время" starts the text as "За всё время: …".
        Summary = list.Count == 0 ? null
            : $"{char.ToUpper(PeriodText[0])}{PeriodText[1..]}: нарядов на {Money.FormatRub(list.Sum(r => r.Total))}, оплачено {Money.FormatRub(list.Sum(r => r.Paid))}, поступило денег {Money.FormatRub(list.Sum(r => r.Received))}. " +
              $"Сейчас: долг по проведённым нарядам {Money.FormatRub(list.Sum(r => r.Debt))} (просрочено {Money.FormatRub(list.Sum(r => r.Overdue))})" +
              $" · в работе {Money.FormatRub(list.Sum(r => r.InWork))} · предоплата {Money.FormatRub(list.Sum(r => r.Advance))}";
        // Reselects the same contract by id if it still passes the filter; otherwise the first
        // row, or null for an empty list.
        Selected = Rows.FirstOrDefault(r => r.Contract.Id == chosen) ?? Rows.FirstOrDefault();
    }

    private async Task LoadDetailsAsync()
    {
        var number = _details.Next();
        if (Selected == null)
        {
            // With no contract selected, the detail grids are emptied rather than left showing the
            // previous contract.
            Orders = new List<ContractOrderView>(); Cars = new List<Car>(); Payments = new List<ContractPaymentRow>(); Documents = new List<FleetDocumentRow>();
            return;
        }

        var id = Selected.Contract.Id;
        // Details use the same From/To period as the list, so the totals and grids cover one
        // range.
        var orders = (await _fleet.OrdersAsync(id, From, To)).Select(o => new ContractOrderView(o)).ToList();
        var cars = await _fleet.CarsAsync(id);
        var payments = await _fleet.PaymentsAsync(id, From, To);
        var documents = await _docs.DocumentsAsync(id, From, To);
        // If a newer load began during the awaits, these results are stale and are discarded.
        if (!_details.Is(number)) { return; }

        Orders = orders;
        Cars = cars;
        Payments = payments;
        Documents = documents;
    }

    [RelayCommand] private void Home() => WeakReferenceMessenger.Default.Send(new NavigateMessage("Главная", 0));

    [RelayCommand] private Task Add() => RunAsync(async () =>
    {
        var editor = new ContractEditorViewModel(_fleet, _s.Clients, null);
        if (!EditDialog.Open(editor)) { throw new OperationCanceledException(); }
        await RefreshAsync();
        // Moves the selection to the newly saved contract. If Saved is null or the contract is
        // filtered out, the selection chosen by the refresh stays.
        Selected = Rows.FirstOrDefault(r => r.Contract.Id == editor.Saved?.Id) ?? Selected;
    }, "Договор сохранён.");

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task Edit() => RunAsync(async () =>
    {
        if (!EditDialog.Open(new ContractEditorViewModel(_fleet, _s.Clients, Selected!.Contract)))
        { throw new OperationCanceledException(); }
        await RefreshAsync();
    }, "Договор сохранён.");

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task Pay() => RunAsync(async () =>
    {
        // The payment editor receives the contract row, the cash accounts and today's date from
        // the clock service.
        var editor = new FleetPaymentViewModel(_fleet, Selected!.Row, await _s.Payments.CashAccountsAsync(), _s.Clock.Now.Date);
        if (!EditDialog.Open(editor)) { throw new OperationCanceledException(); }
        await RefreshAsync();
        // The status is built from the payment result. Example: Orders=2, Prepaid=0 gives only the
        // debt sentence; Orders=0 with Prepaid>0 gives "Долгов не было." plus the prepayment
        // sentence. A null result clears the status.
        Status = editor.Result is { } r
            ? (r.Orders > 0 ? $"Платёжка закрыла долг по нарядам ({r.Orders}) на {Money.FormatRub(r.ToOrders)}." : "Долгов не было.") +
              (r.Prepaid > 0 ? $" Предоплата фирмы — {Money.FormatRub(r.Prepaid)}: ляжет на её следующие наряды при проведении." : "")
            : null;
    }, null);

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task Invoice() => RunAsync(() => PrintPreviewWindow.ShowAsync(() => _docs.InvoiceAsync(Selected!.Contract.Id)), null);

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task Reconciliation() => RunAsync(async () =>
    {
        var editor = new ReconciliationViewModel(Selected!.Contract, _s.Clock.Now.Date, From, To);
        if (!EditDialog.Open(editor)) { throw new OperationCanceledException(); }
        // The printout uses the dates chosen in the dialog, which was opened with the page period
        // as its starting values.
        await PrintPreviewWindow.ShowAsync(() => _docs.ReconciliationPrintAsync(Selected!.Contract.Id, editor.FromDate, editor.ToDate));
    }, null);

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task MakeMonthly() => RunAsync(async () =>
    {
        var editor = new MonthlyDocumentViewModel(_docs, Selected!.Contract, _s.Clock.Now.Date);
        if (!EditDialog.Open(editor)) { throw new OperationCanceledException(); }
        // Only the details are reloaded, which is enough to include the new document in Documents
        // before it is selected.
        await LoadDetailsAsync();
        SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == editor.Made?.Id);
        // A document that was just made is opened in print preview at once; nothing happens if it
        // is not found in the reloaded list.
        if (SelectedDocument != null) { await PrintDocumentAsync(); }
    }, null);

    private bool HasDocument => SelectedDocument != null;

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private Task PrintDocument() => RunAsync(PrintDocumentAsync, null);

    private async Task PrintDocumentAsync()
    {
        // Uses the client's closing-document setting, or the type's default value when the
        // contract has no client.
        var docs = Selected?.Contract.Client?.ClosingDocs ?? default;
        await PrintPreviewWindow.ShowAsync(() => _docs.SummaryAsync(SelectedDocument!.Document.Id, docs));
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private Task Xml() => RunAsync(async () =>
    {
        var docs = Selected?.Contract.Client?.ClosingDocs ?? default;
        var file = await _docs.SummaryXmlAsync(SelectedDocument!.Document.Id, docs, "АвтоСервис " + AppUpdater.CurrentVersion);
        // The last-used export folder is kept in settings. A missing or deleted folder falls back
        // to an "ЭДО" folder under My Documents, which is created if absent.
        var folder = await _s.Settings.GetAsync("Documents.EdoFolder");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ЭДО");
            Directory.CreateDirectory(folder);
        }
        var dialog = new SaveFileDialog { Title = "Сохранить файл для ЭДО", Filter = "XML (*.xml)|*.xml", InitialDirectory = folder, FileName = file.FileName };
        if (dialog.ShowDialog() != true) { throw new OperationCanceledException(); }
        await File.WriteAllBytesAsync(dialog.FileName, file.Content);
        // The folder of the file the user picked is stored so the next export starts there.
        await _s.Settings.SetAsync("Documents.EdoFolder", Path.GetDirectoryName(dialog.FileName));
        Status = "Сохранено: " + dialog.FileName;
    }, null);

    private bool HasOrder => SelectedOrder != null;
    /// <summary>
    /// The order is opened outside RunAsync, and the page refreshes afterwards so that changes made
    /// in the order show in the totals.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasOrder))] private async Task OpenOrder() { await CallActions.OpenOrderAsync(SelectedOrder!.Id); await RefreshAsync(); }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task Template() => RunAsync(async () =>
    {
        var dialog = new SaveFileDialog
        {
            Title = "Шаблон списка машин парка", Filter = "Книга Excel (*.xlsx)|*.xlsx",
            FileName = "Машины парка — " + Clean(Selected!.Client) + ".xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() != true) { throw new OperationCanceledException(); }
        await _fleet.SaveTemplateAsync(Selected.Contract.Id, dialog.FileName);
        Status = "Шаблон сохранён: " + dialog.FileName + ". Заполните — по строке на машину — и загрузите: «Загрузить из Excel…».";
        // показать файл в папке
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dialog.FileName}\"") { UseShellExecute = true });
    }, null);

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task ImportCars() => RunAsync(async () =>
    {
        var dialog = new OpenFileDialog { Title = "Список машин парка", Filter = "Таблица Excel (*.xlsx;*.xls)|*.xlsx;*.xls" };
        if (dialog.ShowDialog() != true) { throw new OperationCanceledException(); }
        var result = await _fleet.ImportCarsAsync(Selected!.Contract.Id, dialog.FileName);
        await RefreshAsync();
        // Problem lines are capped at 20 in the warning; for example, 25 problems show 20 lines
        // and "… и ещё 5".
        var message = $"Добавлено машин: {result.Added}." + (result.AlreadyThere > 0 ? $" Уже были в парке: {result.AlreadyThere}." : "");
        if (result.Problems.Count > 0)
        {
            Dialogs.Warning(message + "\n\nНе загружено или с замечанием:\n• " + string.Join("\n• ", result.Problems.Take(20)) +
                (result.Problems.Count > 20 ? $"\n… и ещё {result.Problems.Count - 20}" : ""));
        }
        Status = message;
    }, null);

    /// <summary>
    /// Each character that is invalid in a file name becomes a space, then the ends are trimmed;
    /// "A/B" becomes "A B".
    /// </summary>
    private static string Clean(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c)).Trim();

    /// <summary>Добавить машину парку: она попадёт в список машин договора.</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task AddCar() => RunAsync(async () =>
    {
        var client = Selected!.Contract.Client;
        var editor = await CarEditorViewModel.CreateAsync(_s.Cars, _s.Catalog, client, null);
        // Set before the dialog opens so the new car is attached to the organization's fleet list.
        editor.ToPark = true;
        if (!EditDialog.Open(editor)) { throw new OperationCanceledException(); }
        await RefreshAsync();
    }, "Машина добавлена в список парка.");

    private bool HasCar => SelectedCar != null;
    [RelayCommand(CanExecute = nameof(HasCar))]
    private Task RemoveCar() => RunAsync(async () =>
    {
        if (!Dialogs.Confirm($"Убрать {SelectedCar!.Title} из парка «{Selected!.Client}»? Машина перестанет числиться за организацией; " +
            "история ремонтов останется.", false)) { throw new OperationCanceledException(); }
        await _fleet.RemoveCarAsync(Selected.Contract.Id, SelectedCar.Id);
        await RefreshAsync();
    }, "Машина убрана из списка парка.");

    private async Task RunAsync(Func<Task> action, string? done)
    {
        // The error flag and status are cleared before each action, and the done text is set only
        // on success. Exceptions other than cancellation and ServiceException are not caught here.
        try { IsError = false; Status = null; await action(); if (done != null) { Status = done; } }
        catch (OperationCanceledException) { }
        catch (ServiceException e) { IsError = true; Status = e.Message; }
    }
}
