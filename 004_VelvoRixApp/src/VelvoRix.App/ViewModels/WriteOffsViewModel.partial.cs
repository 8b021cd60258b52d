/*
 * Shows write-offs for a date range, the lines of the selected one, and commands to create, cancel
 * and refresh. LoadAsync reloads the list and a summary whenever the range is refreshed or a
 * document is created or cancelled. Selecting a row starts an async read of its lines, guarded so
 * that only the newest read sets Lines. StockLineRow is the editable product-and-quantity row that
 * becomes StockLineData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Списания: список за период, новое списание и отмена.
/// </summary>
public partial class WriteOffsViewModel : ObservableObject, ILoadable
{
    private readonly WriteOffService _writeOffs;
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;

    public WriteOffsViewModel(WriteOffService writeOffs, ProductService products,
        NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups)
    {
        _writeOffs = writeOffs;
        _products = products;
        _units = units;
        _groups = groups;

        // The default range is the last 30 days up to today.
        _from = DateTime.Today.AddDays(-30);
        _to = DateTime.Today;
    }

    [ObservableProperty]
    private DateTime? _from;

    [ObservableProperty]
    private DateTime? _to;

    [ObservableProperty]
    private List<DocumentListItem> _items = new();

    [ObservableProperty]
    private DocumentListItem? _selected;

    [ObservableProperty]
    private List<WriteOffLine> _lines = new();

    [ObservableProperty]
    private string? _summary;

    private readonly Latest _linesRead = new();

    public async Task LoadAsync()
    {
        var before = Items;

        // Empty dates fall back to the defaults; the upper bound runs to the end of the To day,
        // e.g. To = the 5th gives the 5th at 23:59:59.9999999.
        Items = Rows.Keep(before, await _writeOffs.ListAsync(
            (From ?? DateTime.Today.AddDays(-30)).Date,
            ((To ?? DateTime.Today).Date.AddDays(1)).AddTicks(-1)));

        // Cancelled write-offs are listed but left out of the count and total.
        var live = Items.Where(i => !i.IsCanceled).ToList();
        Summary = StockSummary.Of(live.Count, "списание", "списания", "списаний", live.Sum(i => i.Total),
                                  "по себестоимости ");
    }

    private async void ShowLines(DocumentListItem? item)
    {
        // The number is taken before the await, and Lines is set only if _linesRead.Is still
        // accepts it afterward, so a slower earlier read cannot overwrite a newer selection.
        var number = _linesRead.Next();
        // A cleared selection empties the lines without a service call.
        var lines = item == null ? new List<WriteOffLine>()
                                   : (await _writeOffs.GetAsync(item.Id)).Lines;
        if (_linesRead.Is(number))
            Lines = lines;
    }

    /// <summary>
    /// Every selection change, including to null, goes through ShowLines.
    /// </summary>
    partial void OnSelectedChanged(DocumentListItem? value) => ShowLines(value);

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task New()
    {
        // The editor saves through CreateAsync; the list is reloaded only when the dialog reports
        // success.
        var editor = new StockLinesEditorViewModel("Новое списание", "Причина *", _products,
            _units, _groups, (date, reason, lines) => _writeOffs.CreateAsync(date, reason, lines));
        if (EditDialog.Open(editor))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task Cancel()
    {
        // Cancel needs a selected row and the user's confirmation.
        if (Selected == null)
        {
            Dialogs.Warning("Выберите списание в списке.");
            return;
        }

        if (!Dialogs.Confirm($"Отменить «{Selected.Title}»? Товар вернётся на склад в те же партии.", false))
            return;

        // After cancelling, the list is reloaded so the row and the summary show the change.
        await _writeOffs.CancelAsync(Selected.Id);
        await LoadAsync();
    }
}

/// <summary>
/// Строка документа о товаре (списание, инвентаризация): товар + количество. Общий вид —
/// остаток показывается справочно и НЕ проверяется: документ можно ввести и до приёмки, и
/// задним числом, а остаток к тому моменту будет другим.
/// </summary>
public partial class StockLineRow : ObservableObject
{
    /// <summary>
    /// The stock shown is for reference only and is not checked against the quantity.
    /// </summary>
    public StockLineRow(ProductStockItem item)
    {
        Item = item;
    }

    /// <summary>
    /// A new row starts with quantity 1.
    /// </summary>
    [ObservableProperty]
    private string _quantityText = "1";

    public ProductStockItem Item { get; }

    public string Title => Item.Product.Title;

    public string UnitName => Item.Product.Unit?.Name ?? "";

    public string InStock => Qty.Format(Item.Stock);

    public StockLineData ToData() =>
        new(Item.Product.Id, Qty.Parse(QuantityText, Item.Product.Unit, "Количество «" + Item.Product.Name + "»"));
}
