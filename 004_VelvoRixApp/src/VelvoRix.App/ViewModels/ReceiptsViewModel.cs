/*
 * Lists goods receipts for a date range and opens the receipt editor and supplier-import dialogs
 * over them; every command that may change data ends by calling LoadAsync, which re-queries,
 * restores the selection by id and rebuilds the summary and the cheaper-supplier hint.
 * ReceiptLineRow holds one editable receipt line as text, computes its sum while the user types,
 * and turns the text into ReceiptLineData on save, noting whether the unit was changed.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Приходы товара — список, фильтр и открытие документа.</summary>
public partial class ReceiptsViewModel : ObservableObject, ILoadable
{
    /// <summary>
    /// The service references are only kept here to be handed on to the editor and import dialogs.
    /// </summary>
    private readonly ReceiptService _receipts;
    private readonly SupplierService _suppliers;
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;
    private readonly PaymentService _payments;
    private readonly SupplierApiService _supplierApi;
    private readonly CheaperReorderService _cheaper;

    public ReceiptsViewModel(
        ReceiptService receipts,
        SupplierService suppliers,
        ProductService products,
        NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups,
        PaymentService payments,
        SupplierApiService supplierApi,
        CheaperReorderService cheaper)
    {
        _receipts = receipts;
        _suppliers = suppliers;
        _products = products;
        _units = units;
        _groups = groups;
        _payments = payments;
        _supplierApi = supplierApi;
        _cheaper = cheaper;
    }

    [ObservableProperty] private DateTime? _from = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _to = DateTime.Today;

    [ObservableProperty]
    private List<ReceiptListItem> _items = [];

    [ObservableProperty] private ReceiptListItem? _selected;
    [ObservableProperty] private string? _cheaperText;
    [ObservableProperty] private string? _summary;

    public async Task LoadAsync()
    {
        // The selected id is captured before Items is replaced, so the same receipt can be
        // reselected in the fresh list; if it is no longer in range, Selected becomes null.
        var keep = Selected?.Receipt.Id;
        var old = Items;
        var from = (From ?? DateTime.Today.AddDays(-30)).Date;
        // The end is pushed to the last tick of the To day so receipts timed during that day are
        // included, e.g. To = the 5th gives 23:59:59.9999999 on the 5th.
        var to = (To ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
        var receipts = await _receipts.ListAsync(from, to);

        Items = Rows.Keep(old, receipts);
        Selected = Items.FirstOrDefault(i => i.Receipt.Id == keep);

        // Drafts are the unposted receipts; the suffix is appended only when there is at least
        // one.
        var drafts = Items.Count(i => !i.Receipt.IsPosted);
        Summary = StockSummary.Of(Items.Count, "приход", "прихода", "приходов", Items.Sum(i => i.Total))
                  + (drafts > 0 ? $", черновиков: {drafts}" : "");

        // CheaperText stays null when there are no suggestions; otherwise the saving shown is each
        // suggestion's quantity combined with its saving through Qty.Sum, then added up.
        var cheaper = await _cheaper.SuggestionsAsync();
        CheaperText = cheaper.Count == 0
            ? null
            : $"Дешевле у другого поставщика: {cheaper.Count} поз. из заказов, которые ещё едут, — "
              + $"можно сэкономить {Money.FormatRub(cheaper.Sum(s => Qty.Sum(s.Quantity, s.Saving)))}. "
              + $"Цена в нарядах не изменится.";
    }

    [RelayCommand]
    private async Task OpenCheaper()
    {
        var dlg = new CheaperReorderViewModel(_cheaper, await _cheaper.SuggestionsAsync());
        EditDialog.Open(dlg);
        // Reloads whatever the dialog returned, since suggestions may have been acted on.
        await LoadAsync();
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task New()
    {
        var dlg = await ReceiptEditorViewModel.CreateAsync(
            _receipts, _suppliers, _products, _units, _groups, _payments, _supplierApi, null);

        // The list is reloaded only when the document window reports true.
        if (DocumentWindow.Open(dlg))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task Open()
    {
        if (Selected is null) { Dialogs.Warning("Выберите приход в списке."); return; }

        await OpenAsync(Selected.Receipt.Id);
    }

    /// <summary>
    /// Shared by Open and by ShowCreatedAsync, which opens a single newly created receipt by id.
    /// </summary>
    private async Task OpenAsync(int id)
    {
        var dlg = await ReceiptEditorViewModel.CreateAsync(
            _receipts, _suppliers, _products, _units, _groups, _payments, _supplierApi, id);
        if (DocumentWindow.Open(dlg))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadFromSupplier()
    {
        // A null result means no dialog is shown.
        var dlg = await SupplierOrdersViewModel.ByApiAsync(_supplierApi, _products, _units, _groups);
        if (dlg is not null) await ShowCreatedAsync(dlg);
    }

    [RelayCommand]
    private async Task LoadFromFiles()
    {
        var dlg = await SupplierOrdersViewModel.FromFilesAsync(_supplierApi, _suppliers, _products, _units, _groups);
        if (dlg is not null) await ShowCreatedAsync(dlg);
    }

    private async Task ShowCreatedAsync(SupplierOrdersViewModel dialog)
    {
        // Nothing happens when the dialog returns false or created no receipts. The list is
        // reloaded first so the new drafts appear; exactly one is opened in the editor, several
        // are only listed by number.
        if (!EditDialog.Open(dialog) || dialog.Created.Count == 0) return;

        await LoadAsync();
        if (dialog.Created.Count == 1)
            await OpenAsync(dialog.Created[0].Id);
        else
            Dialogs.Info(
                $"Создано приходов: {dialog.Created.Count} (черновики): " +
                string.Join(", ", dialog.Created.Select(r => $"№ {r.Id}")) +
                ".\n\nОткройте каждый, сверьте количество с тем, что пришло, и нажмите «Провести».");
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is null) { Dialogs.Warning("Выберите приход в списке."); return; }
        // Posted receipts are refused here; they must be unposted in the editor before deletion.
        if (Selected.Receipt.IsPosted)
        {
            Dialogs.Warning(
                $"«{Selected.Receipt.Title}» проведён — удалить можно только черновик.\n\n" +
                "Откройте приход и нажмите «Распровести», затем удалите его.");
            return;
        }
        if (!Dialogs.Confirm($"Удалить черновик «{Selected.Receipt.Title}»?"))
            return;

        await _receipts.DeleteAsync(Selected.Receipt.Id);
        await LoadAsync();
    }
}

/// <summary>Строка позиции в документе прихода.</summary>
public partial class ReceiptLineRow : ObservableObject
{
    public ReceiptLineRow(Product product, long quantity, long price, IReadOnlyList<Unit> units)
    {
        Product = product;
        // Takes the unit from the supplied list by the product's UnitId, falling back to
        // product.Unit; the selected unit starts equal to it, so ChangesUnit starts false.
        OwnUnit = units.FirstOrDefault(u => u.Id == product.UnitId) ?? product.Unit;
        SelectedUnit = OwnUnit;
        QuantityText = Qty.Format(quantity);
        PriceText = Money.ToInput(price);
    }

    public Product Product { get; }

    /// <summary>Ед. позиции до правки — чтобы знать о перекоде на сохранении.</summary>
    public Unit? OwnUnit { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SumText))]
    private Unit? _selectedUnit;

    /// <summary>
    /// True when a unit is selected whose id differs from OwnUnit, including when OwnUnit is null.
    /// </summary>
    public bool ChangesUnit => SelectedUnit is not null && SelectedUnit.Id != OwnUnit?.Id;

    /// <summary>
    /// After a save, makes the current unit the new baseline so ChangesUnit turns false.
    /// </summary>
    public void UnitSaved() => OwnUnit = SelectedUnit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SumText))]
    private string _quantityText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SumText))]
    private string _priceText = string.Empty;

    public event Action? Changed;

    public event Action? UnitChanged;

    /// <summary>
    /// Turns a ServiceException from Qty.Parse into false, so a partly typed quantity doesn't throw
    /// while the sum is being shown.
    /// </summary>
    private bool TryQuantity(out long quantity)
    {
        try
        {
            quantity = Qty.Parse(QuantityText, SelectedUnit, "Количество");
            return true;
        }
        catch (ServiceException)
        {
            quantity = 0;
            return false;
        }
    }

    /// <summary>
    /// Null when either text fails to parse. The product is divided by 1000 and rounded away from
    /// zero, e.g. price 1999 and quantity 1500 give 2998.5, which becomes 2999.
    /// </summary>
    public long? Sum
    {
        get
        {
            if (!Money.TryParse(PriceText, out var price) || !TryQuantity(out var qty))
                return null;
            return (long)Math.Round((decimal)price * qty / 1000m, MidpointRounding.AwayFromZero);
        }
    }

    public string SumText => Sum is { } s ? Money.Format(s) : "—";

    /// <summary>
    /// Unlike Sum, this uses the throwing parsers with the product name in the field label, so an
    /// error names the line; the unit id is sent only when the unit was changed.
    /// </summary>
    public ReceiptLineData ToData()
    {
        var quantity = Qty.Parse(QuantityText, SelectedUnit, $"Количество «{Product.Name}»");
        var price = Money.Parse(PriceText, $"Цена «{Product.Name}»");

        return new ReceiptLineData(Product.Id, quantity, price,
            ChangesUnit ? SelectedUnit!.Id : null);
    }

    /// <summary>
    /// A unit change raises both events, while text edits raise only Changed.
    /// </summary>
    partial void OnSelectedUnitChanged(Unit? value) { Changed?.Invoke(); UnitChanged?.Invoke(); }
    partial void OnQuantityTextChanged(string value) => Changed?.Invoke();
    partial void OnPriceTextChanged(string value) => Changed?.Invoke();
}
