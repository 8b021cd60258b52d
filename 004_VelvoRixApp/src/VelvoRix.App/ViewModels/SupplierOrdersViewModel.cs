/*
 * Drives a dialog that turns one supplier's orders into stock receipts, either fetched from the
 * supplier's account via the API or parsed from invoice files. The two static factories pick the
 * mode: the API one offers only suppliers with API access set up, while the files one first asks
 * for files and then matches the supplier by the invoice's tax number or name. Parsed invoices
 * build up in a private list, and the order table is rebuilt from that list whenever the chosen
 * supplier changes. Ticked orders and their ticked lines go to the receipt service on submit, and
 * the receipts it returns are exposed through Created.
 */
using System.IO;
using VelvoRix.App.Infrastructure;
using static VelvoRix.App.Infrastructure.Dialogs;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Загрузка заказов одного поставщика: с его кабинета по API или счетов из файлов. Поставщик
/// выбирается в списке — подтягивать заказы разом у всех за раз бессмысленно: приход оформляется
/// отдельно по каждому
/// </summary>
public partial class SupplierOrdersViewModel : EditorViewModel
{
    /// <summary>
    /// Each pair of segments is a caption and its wildcard pattern, as the open-file dialog
    /// expects.
    /// </summary>
    const string FileFilter = "Счета Excel и УПД из ЭДО (*.xls;*.xlsx;*.xml;*.zip)|*.xls;*.xlsx;*.xml;*.zip|"
                            + "Счета и накладные Excel (*.xls;*.xlsx)|*.xls;*.xlsx|"
                            + "УПД из кабинета ЭДО (*.xml;*.zip)|*.xml;*.zip|Все файлы (*.*)|*.*";

    readonly SupplierApiService _api;
    /// <summary>
    /// Set only by the files-mode constructor; in API mode it stays null, so AddSupplier does
    /// nothing there.
    /// </summary>
    readonly SupplierService? _supplierService;
    readonly ProductService _products;
    readonly NamedReferenceService<Unit> _units;
    readonly NamedReferenceService<ProductGroup> _groups;

    /// <summary>Счета, загруженные из файлов, — повторно добавленный счёт с тем же номером пропускается.</summary>
    readonly List<SupplierInvoice> _invoices = [];

    /// <summary>Один приход на заказ — показывает, что создалось.</summary>
    public List<Receipt> Created { get; private set; } = [];

    public SupplierOrdersViewModel(
        SupplierApiService api,
        ProductService products,
        NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups,
        List<Supplier> suppliers,
        int? supplierId = null)
    {
        _api = api;
        _products = products;
        _units = units;
        _groups = groups;
        Suppliers = suppliers;
        // Falls back to the first supplier when the requested id is absent or null. Since
        // FromFiles is false here, the change handler clears the orders and prompts the user to
        // load them.
        SelectedSupplier = suppliers.FirstOrDefault(s => s.Id == supplierId) ?? suppliers.FirstOrDefault();
    }

    /// <summary>Загрузка заказов по API: список поставщиков, у которых он настроен. <c>null</c> — показать нечего.</summary>
    public static async Task<SupplierOrdersViewModel?> ByApiAsync(
        SupplierApiService api, ProductService products, NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups, int? supplierId = null)
    {
        var withApi = await api.WithApiAsync();
        if (withApi.Count == 0)
        {
            // Instead of an empty window, the user is told where in the supplier card to set up
            // API loading, and the caller gets null.
            Dialogs.Info(
                "Ни у одного поставщика не настроена загрузка заказов.\n\n" +
                "Справочники → Поставщики → карточка поставщика → «Загрузка заказов по API»: " +
                "выберите поставщика в списке, введите ключи или логин с паролем и нажмите «Проверить подключение».");
            return null;
        }
        // The requested supplier is kept only if it is among the API-enabled ones; otherwise the
        // service is asked for the supplier last used for orders.
        supplierId = withApi.Any(s => s.Id == supplierId) ? supplierId : await api.LastOrdersSupplierAsync();
        return new SupplierOrdersViewModel(api, products, units, groups, withApi, supplierId);
    }

    SupplierOrdersViewModel(
        SupplierApiService api,
        SupplierService? supplierService,
        ProductService products,
        NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups)
    {
        _api = api;
        _supplierService = supplierService;
        _products = products;
        _units = units;
        _groups = groups;
        // Set before anything assigns SelectedSupplier, so the change handler already takes the
        // files path.
        FromFiles = true;
    }

    /// <summary>
    /// Загрузка счетов из файлов: сначала выбор файлов, и, если ничего не выбрали, null — диалога не будет.
    /// </summary>
    public static async Task<SupplierOrdersViewModel?> FromFilesAsync(
        SupplierApiService api, SupplierService suppliers, ProductService products,
        NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups)
    {
        var files = PickFiles();
        // Covers both a cancelled dialog (null) and an empty selection.
        if (files is not { Length: > 0 })
            return null;
        var dialog = new SupplierOrdersViewModel(api, suppliers, products, units, groups);
        // The supplier list is loaded only after construction; SelectedSupplier is still null, so
        // AddAsync will try to pick one from the invoices.
        dialog.Suppliers = await suppliers.ListAsync();
        await dialog.AddAsync(files);
        return dialog;
    }

    /// <summary>Счета из файлов или заказы по API — режимы окна разные, одно место булево.</summary>
    public bool FromFiles { get; }
    /// <summary>
    /// The inverse of FromFiles, so bindings can show API-only controls without a converter.
    /// </summary>
    public bool ByApi => !FromFiles;

    public override string Title => FromFiles ? "Загрузка счетов поставщика из файлов" : "Загрузка заказов поставщика";
    public override double DialogWidth => 1100;
    public override string? SubmitCaption => "Создать приходы";

    [ObservableProperty] List<Supplier> _suppliers = [];

    /// <summary>Загрузка всегда у одного поставщика — отсюда его данные доступа и ключи.</summary>
    [ObservableProperty] Supplier? _selectedSupplier;

    /// <summary>С какой даты смотреть заказы — по умолчанию две недели назад.</summary>
    [ObservableProperty] DateTime? _since = DateTime.Today.AddDays(-14);

    [ObservableProperty] List<SupplierOrderRow> _orders = [];

    /// <summary>Заказ, реализация или счёт, который сейчас разворачивается — позиции этого документа в таблице ниже.</summary>
    [ObservableProperty] SupplierOrderRow? _selectedOrder;

    /// <summary>Позиция нижней таблицы — к ней привязывается товар.</summary>
    [ObservableProperty] SupplierLineRow? _selectedLine;

    [ObservableProperty] string? _status;
    [ObservableProperty] bool _isLoading;

    /// <summary>Какие счета загружены из файлов — ниже список заказов станет их.</summary>
    [ObservableProperty] string? _filesText;

    /// <summary>Поставщик счёта, которого нет в справочнике — под ним можно добавить.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddSupplier))] string? _newSupplierText;

    /// <summary>
    /// The button shows only while ShowInvoicesAsync has found an invoice supplier name and no
    /// supplier is selected.
    /// </summary>
    public bool CanAddSupplier => NewSupplierText is not null;

    partial void OnSelectedSupplierChanged(Supplier? value)
    {
        if (FromFiles)
        {
            // AddAsync raises this flag while it sets the supplier itself, and then calls
            // ShowInvoicesAsync explicitly, so the table is not rebuilt twice.
            if (!_choosing)
                _ = ShowInvoicesAsync();
            return;
        }
        // Orders fetched by the API belong to the previous supplier, so they are cleared until the
        // user loads again.
        Orders = [];
        Status = value is null ? null : "Нажмите «Показать заказы».";
    }

    [RelayCommand]
    async Task LoadOrders()
    {
        // The IsLoading guard stops a second click from starting an overlapping request.
        if (SelectedSupplier is not { } supplier || IsLoading)
            return;
        IsLoading = true;
        Error = null;
        Status = $"Загружаю заказы у «{supplier.Name}»…";
        try
        {
            // If the date picker was cleared, the default of fourteen days back is used again;
            // .Date drops any time part.
            var since = (Since ?? DateTime.Today.AddDays(-14)).Date;
            var loaded = await _api.OrdersAsync(supplier.Id, since);
            Orders = loaded.Select(v => new SupplierOrderRow(v, check: false)).ToList();
            // A row already marked as checked is preferred for the detail table; otherwise the
            // first row is used.
            SelectedOrder = Orders.FirstOrDefault(o => o.IsChecked) ?? Orders.FirstOrDefault();
            var fresh = Orders.Count(o => !o.IsLoaded);
            Status = Orders.Count == 0
                ? $"С {since:dd.MM.yyyy} заказов нет."
                : $"Заказов с {since:dd.MM.yyyy}: {Orders.Count}, ещё не загружено: {fresh}. Отметьте те, что пришли, " +
                  $"проверьте позиции и нажмите «Создать приходы».";
        }
        catch (ServiceException ex)
        {
            // On failure the progress text is removed so that only the error shows.
            Status = null;
            Error = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    static string[]? PickFiles()
    {
        var dialog = new OpenFileDialog { Title = "Счета, накладные или УПД поставщика", Filter = FileFilter, Multiselect = true };
        // ShowDialog returns a nullable bool, so cancelling (false or null) yields null rather
        // than an empty array.
        return dialog.ShowDialog() == true ? dialog.FileNames : null;
    }

    [RelayCommand]
    async Task AddFiles()
    {
        var files = PickFiles();
        if (files is { Length: > 0 })
            await AddAsync(files);
    }

    /// <summary>Файлы парсятся тут же — поставщик выбирается по ИНН из счёта, значит разбор уже при выборе.</summary>
    async Task AddAsync(IEnumerable<string> files)
    {
        // Files are read synchronously; invoices and per-file errors come back separately, so one
        // bad file does not stop the rest.
        var read = SupplierApiService.ReadInvoices(files);
        foreach (var invoice in read.Invoices)
        {
            // Deduplication is by order number only; adding the same invoice again, or another
            // with an equal number, keeps the first one.
            if (!_invoices.Any(i => i.Order.Number == invoice.Order.Number))
                _invoices.Add(invoice);
        }
        // Replaced on each add, so errors from an earlier batch disappear when the new batch reads
        // cleanly.
        Error = read.Errors.Count == 0 ? null : string.Join("\n", read.Errors);
        // Lists the files of every invoice kept so far, not just this batch.
        FilesText = string.Join(", ", _invoices.Select(i => i.Order.File));

        if (SelectedSupplier is null)
        {
            // The first invoice carrying either a tax number or a name is used to look up the
            // supplier.
            var from = _invoices.FirstOrDefault(i => i.SupplierInn is not null || i.SupplierName is not null);
            if (from is not null)
            {
                var found = await _api.FindSupplierAsync(from.SupplierInn, from.SupplierName);
                _choosing = true;
                // The found supplier is matched by Id against the loaded list; if it is not there,
                // the selection stays null.
                SelectedSupplier = found is null ? null : Suppliers.FirstOrDefault(s => s.Id == found.Id);
                _choosing = false;
            }
        }
        await ShowInvoicesAsync();
    }

    bool _choosing;

    /// <summary>
    /// Показанные заказы собираются заново из всех загруженных счетов для выбранного поставщика.
    /// </summary>
    async Task ShowInvoicesAsync()
    {
        // For example, the name "X" with tax number "123" gives "X, ИНН 123"; with no tax number,
        // the text is just the name.
        var from = _invoices.FirstOrDefault(i => i.SupplierName is not null);
        NewSupplierText = SelectedSupplier is null && from is not null
            ? from.SupplierName + (from.SupplierInn is null ? null : $", ИНН {from.SupplierInn}")
            : null;
        if (SelectedSupplier is not { } supplier)
        {
            // With no supplier, the table is emptied and the status explains which step is
            // missing: no files, no supplier name in them, or an unknown supplier.
            Orders = [];
            Status = _invoices.Count == 0
                ? "Нажмите «Добавить файлы…» и выберите счета поставщика."
                : from is null
                    ? "Выберите поставщика, от которого эти счета."
                    : $"В счёте поставщик «{NewSupplierText}» — в справочнике такого нет. " +
                      "Выберите его в списке или нажмите «Добавить поставщика».";
            return;
        }
        try
        {
            // Views are rebuilt from the orders of every loaded invoice against the selected
            // supplier, and the rows start ticked.
            var views = await _api.ViewsAsync(supplier.Id, _invoices.Select(i => i.Order).ToList());
            Orders = views.Select(v => new SupplierOrderRow(v, check: true)).ToList();
            // The first order that has not yet been loaded is opened, so the user sees pending
            // work first.
            SelectedOrder = Orders.FirstOrDefault(o => !o.IsLoaded) ?? Orders.FirstOrDefault();
            Status = InvoicesStatus(supplier);
        }
        catch (ServiceException ex)
        {
            // The previous Orders and Status are left as they were when the service fails.
            Error = ex.Message;
        }
    }

    string InvoicesStatus(Supplier supplier)
    {
        // Notes are joined into one multi-line status: the summary first, then warnings.
        var notes = new List<string>
        {
            $"Счетов: {Orders.Count}, ещё не загружено: {Orders.Count(o => !o.IsLoaded)}. " +
            "Проверьте позиции и нажмите «Создать приходы».",
        };

        // These are distinct non-null tax numbers; for example, "7701", "7701" and null reduce to
        // one entry, which is compared with the supplier below.
        var suppliers = _invoices.Select(i => i.SupplierInn).OfType<string>().Distinct().ToList();
        if (suppliers.Count > 1)
            notes.Add("Счета от разных поставщиков (ИНН " + string.Join(", ", suppliers) + ") — загрузите их по отдельности.");
        else if (suppliers is [var inn])
        {
            // Only the supplier's stored tax number is stripped to digits, so "7701 234" compares
            // as "7701234"; the invoice value is compared as parsed.
            if (!string.IsNullOrWhiteSpace(supplier.Inn) && Digits(supplier.Inn) != inn)
                notes.Add($"ИНН в счетах ({inn}) не совпадает с ИНН поставщика «{supplier.Name}» ({supplier.Inn}) — проверьте, тот ли поставщик выбран.");
        }

        foreach (var invoice in _invoices)
        {
            var order = invoice.Order;
            // Delivery is not part of the lines, so the user is reminded to add it to the amount
            // paid.
            if (order.Delivery > 0)
                notes.Add($"{order.Status ?? "Счёт"} № {order.Number}: доставка {Money.FormatRub(order.Delivery)} — при проведении добавьте её к отданной сумме.");
            // The code relies on Total having a value whenever TotalDiffers is true.
            if (invoice.TotalDiffers)
                notes.Add($"{order.Status ?? "Счёт"} № {order.Number}: позиции на {Money.FormatRub(order.Sum)}, а к оплате {Money.FormatRub(invoice.Total!.Value)} — " +
                          "сверьте с файлом, какие-то строки могли не прочитаться.");
        }
        return string.Join("\n", notes);
    }

    /// <summary>
    /// Keeps ASCII digits only; letters, spaces and punctuation are dropped.
    /// </summary>
    static string Digits(string text) => new(text.Where(char.IsAsciiDigit).ToArray());

    /// <summary>Поставщик из счёта, которого нет в справочнике, — создаётся прямо из списка.</summary>
    [RelayCommand]
    async Task AddSupplier()
    {
        if (_supplierService is null)
            return;
        var invoice = _invoices.FirstOrDefault(i => i.SupplierName is not null);
        if (invoice is null)
            return;
        try
        {
            // The supplier is saved from the first invoice that carries a name, with an id of 0
            // and a note recording that it was added during file import.
            var added = await _supplierService.SaveAsync(new SupplierData(0, invoice.SupplierName!, invoice.SupplierInn, null, null, null, "Добавлен при загрузке счёта из файла"));
            // The list is reloaded so the new supplier can be selected; that selection triggers
            // the change handler, which rebuilds the invoice rows.
            Suppliers = await _supplierService.ListAsync();
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == added.Id);
        }
        catch (ServiceException ex)
        {
            Error = ex.Message;
        }
    }

    /// <summary>
    /// Выбор товара из справочника для позиции, выбранной в нижней таблице.
    /// </summary>
    [RelayCommand]
    async Task PickProduct()
    {
        if (SelectedLine is not { } line)
        {
            Error = "Выберите позицию в нижней таблице.";
            return;
        }
        // Not restricted to stock on hand, since incoming goods may have none yet.
        var picked = await ProductPickerViewModel.PickAsync(_products, _units, _groups, onlyInStock: false);
        if (picked is not null)
            line.Product = picked.Product;
    }

    protected override async Task SaveAsync()
    {
        if (SelectedSupplier is not { } supplier)
        {
            throw new ServiceException(FromFiles ? "Выберите поставщика, от которого эти счета." : "Выберите поставщика.");
        }
        // Счета разных поставщиков загружать одним махом нельзя — их нужно оформить отдельно.
        if (FromFiles && _invoices.Select(i => i.SupplierInn).OfType<string>().Distinct().Count() > 1)
            throw new ServiceException("Счета от разных поставщиков — загрузите счета каждого поставщика по отдельности.");
        // Rows already loaded are skipped even if ticked, so a receipt is never created twice for
        // the same order.
        var rows = Orders.Where(o => o.IsChecked && !o.IsLoaded).ToList();
        if (rows.Count == 0)
            throw new ServiceException(FromFiles
                ? "Отметьте галочкой счета, по которым создать приходы."
                : "Отметьте галочкой заказы, которые пришли.");
        // Only lines marked Take are sent; a line without a bound product passes a null product
        // id.
        var imports = rows
            .Select(o => new SupplierOrderImport(
                o.View.Order,
                o.Lines.Where(l => l.Take)
                    .Select(l => new SupplierLineImport(l.Line, l.Product?.Id))
                    .ToList()))
            .Where(i => i.Lines.Count > 0)
            .ToList();
        if (imports.Count == 0)
            throw new ServiceException(FromFiles
                ? "В отмеченных счетах не выбрано ни одной позиции («Брать»)."
                : "В отмеченных заказах не выбрано ни одной позиции («Брать»).");
        // The caller reads Created after the dialog closes to see the receipts that were made, one
        // per order.
        Created = await _api.CreateReceiptsAsync(supplier.Id, imports);
    }
}
