using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// One part on a receipt — with the stock that is free right now and a note on
/// whether it can go into the order being filled.
/// </summary>
public partial class ReceiptPartRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool take;

    /// <summary>What the shop types as the amount.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(Note))]
    private string quantityText;

    public ReceiptPartRow(ReceiptLine line, ProductStockItem? stock, bool inOrder, bool draft)
    {
        Product = line.Product;
        Stock = stock;
        InOrder = inOrder;
        Draft = draft;
        // Parts already in the order start unticked, so pressing OK right away never adds them a
        // second time.
        Take = !inOrder;
        QuantityText = Qty.Format(line.Quantity);
    }

    public Product Product { get; }

    public ProductStockItem? Stock { get; }

    /// <summary>The part is already in this very order — re-adding it would double count.</summary>
    public bool InOrder { get; }

    /// <summary>The receipt has not been posted yet — its parts are not in the stock.</summary>
    public bool Draft { get; }

    /// <summary>The amount taken; <c>null</c> unless a number above zero has been typed.</summary>
    public long? Quantity => WorkRow.TryQty(QuantityText, out long value) && value > 0 ? value : null;

    /// <summary>The sale price from the stock.</summary>
    public long? SalePrice => Stock?.SalePrice;

    /// <summary>How much of this part is left for a new order right now.</summary>
    public string FreeText => Stock is { } item
        ? $"{Qty.Format(System.Math.Max(0L, item.Free))} {Product.Unit?.Name}".Trim()
        : "";

    /// <summary>The note the shop sees next to the part.</summary>
    public string Note
    {
        get
        {
            if (InOrder)
                return "уже в наряде";

            if (Draft)
                return "приход не проведён — строка будет «ждёт запчастей», пока его не проведут";

            // Free can fall below zero. It is shown as zero, and the warning appears only once a
            // valid amount above the free stock is typed.
            if (Quantity is { } amount && Stock is { } item && item.Free < amount)
            {
                return "свободно " + Qty.Format(System.Math.Max(0L, item.Free))
                    + " — недостающее станет «ждёт запчастей» (остальное уже в других нарядах)";
            }

            return "";
        }
    }
}

/// <summary>
/// Picking parts that came in on a receipt and putting them into the order being filled
/// in one step, instead of finding each of them again by name and counting the amounts.
/// </summary>
public partial class ReceiptPartsViewModel : EditorViewModel
{
    private readonly ReceiptService _receipts;
    private readonly ProductService _products;
    private readonly IReadOnlySet<int> _inOrder;
    private readonly Func<Task<ReceiptEditorViewModel>>? _newReceipt;

    public ReceiptPartsViewModel(
        ReceiptService receipts,
        ProductService products,
        IReadOnlySet<int> inOrder,
        Func<Task<ReceiptEditorViewModel>>? newReceipt = null)
    {
        _receipts = receipts;
        _products = products;
        _inOrder = inOrder;
        _newReceipt = newReceipt;
    }

    /// <summary>Whether the shop may open a new receipt from here.</summary>
    public bool CanCreateReceipt => _newReceipt is not null;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task NewReceiptAsync()
    {
        if (_newReceipt is null)
            return;

        ReceiptEditorViewModel receipt = await _newReceipt();
        // False or an Id of 0 means the receipt was not saved, so there is nothing to select.
        if (!Views.DocumentWindow.Open(receipt) || receipt.Id == 0)
            return;

        // A new receipt may be dated before the list's start date — it would be saved
        // and then simply not shown, as if it never was created.
        _chosenId = receipt.Id;
        // Clearing the search must not filter the old list on its own. The reload below runs
        // Filter anyway, and _chosenId then selects the new receipt.
        _search = false;
        Search = null;
        _search = true;

        // Uses the same 30-day default as From's initial value. Setting From reloads through
        // OnFromChanged, so only one branch calls LoadAsync.
        if (receipt.Date is { } date && date.Date < (From ?? System.DateTime.Today.AddDays(-30)).Date)
            From = date.Date;
        else
            await LoadAsync();
    }

    private List<ReceiptListItem> _all = [];
    private bool _search = true;

    /// <summary>Fills the page from the database — call once it is opened.</summary>
    public async Task LoadAsync()
    {
        _all = await _receipts.ListAsync((From ?? System.DateTime.Today.AddDays(-30)).Date, System.DateTime.Today);
        Filter();
    }

    /// <summary>The parts picked — empty unless the shop pressed OK.</summary>
    public List<(Product Product, long Quantity, long? SalePrice)> Chosen { get; private set; } = [];

    public override string Title => "Запчасти из прихода";
    public override double DialogWidth => 1050;
    public override string SubmitCaption => "Добавить в наряд";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private System.DateTime? from = System.DateTime.Today.AddDays(-30);

    partial void OnFromChanged(System.DateTime? value) => _ = LoadAsync();

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string? search;

    partial void OnSearchChanged(string? value)
    {
        if (_search)
            Filter();
    }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private List<ReceiptListItem> receipts = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private ReceiptListItem? selectedReceipt;

    private int _chosenId;

    private void Filter()
    {
        Receipts = string.IsNullOrWhiteSpace(Search)
            ? _all
            : TypedSearch.Filter(_all, Search, (r, text) =>
                TypedSearch.Has(r.Supplier, text)
                || TypedSearch.Has(r.Receipt.SupplierDocNumber, text)
                || TypedSearch.Has(r.Receipt.Comment, text)
                || r.Receipt.Id.ToString() == text);

        // _chosenId is cleared only once the receipt is found, so a filter that hides it keeps the
        // request until a later Filter shows it.
        if (_chosenId is not 0 && Receipts.FirstOrDefault(r => r.Receipt.Id == _chosenId) is { } chosen)
        {
            SelectedReceipt = chosen;
            _chosenId = 0;
        }
        else if (SelectedReceipt is null || !Receipts.Contains(SelectedReceipt))
        {
            SelectedReceipt = Receipts.FirstOrDefault();
        }

        Status = Receipts.Count == 0
            ? "Приходов за этот период нет — выберите дату раньше."
            : "Выберите приход — его запчасти появятся внизу, отмечены все (что уже есть в наряде — нет). Лишнее снимите галочкой.";
    }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private List<ReceiptPartRow> lines = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string status = "";

    partial void OnSelectedReceiptChanged(ReceiptListItem? value) => _ = ShowLinesAsync(value);

    private async Task ShowLinesAsync(ReceiptListItem? item)
    {
        // Every call takes a new number, including the null case. A slower load for an earlier
        // receipt then sees a newer number and drops its result instead of overwriting the lines.
        int shown = ++_shown;
        if (item is null)
        {
            Lines = [];
            return;
        }

        try
        {
            Receipt receipt = await _receipts.GetAsync(item.Receipt.Id);
            // The stock behind every part that came on it — how much is free right now.
            List<ProductStockItem> stock = await _products.StockOfAsync(
                receipt.Lines.Select(l => l.ProductId).Distinct().ToList());
            Dictionary<int, ProductStockItem> stockOf = stock.ToDictionary(s => s.Product.Id);

            if (shown != _shown)
                return; // another receipt was chosen while this was coming in

            // A part without a stock entry gets a null Stock, so it shows no free amount and no
            // sale price.
            Lines = receipt.Lines
                .Select(l => new ReceiptPartRow(
                    l,
                    stockOf.GetValueOrDefault(l.ProductId),
                    _inOrder.Contains(l.ProductId),
                    !receipt.IsPosted))
                .ToList();
        }
        catch (ServiceException ex)
        {
            Error = ex.Message;
        }
    }

    private int _shown;

    /// <summary>Collects the ticked parts into <see cref="Chosen"/>.</summary>
    protected override Task SaveAsync()
    {
        var chosen = new List<(Product Product, long Quantity, long? SalePrice)>();
        // A single ticked row without a number above zero stops the whole save, and nothing is
        // collected.
        foreach (ReceiptPartRow row in Lines.Where(l => l.Take))
        {
            if (row.Quantity is not { } amount)
                throw new ServiceException($"Количество «{row.Product.Title}» — число больше нуля.");

            chosen.Add((row.Product, amount, row.SalePrice));
        }

        if (chosen.Count == 0)
            throw new ServiceException("Отметьте галочкой запчасти, которые добавить в наряд.");

        // Set only after every row passes, so a failed save leaves Chosen as it was.
        Chosen = chosen;
        return Task.CompletedTask;
    }
}
