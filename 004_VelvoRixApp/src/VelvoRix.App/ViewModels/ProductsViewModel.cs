/*
 * Backs a product list screen: it loads the group filter and product stock rows, keeps the current
 * choices across reloads, and shows batches and recent movements for the selected row. Changing
 * the search text, the in-stock flag or the group sends a list reload through the debouncer.
 * Changing the selection starts a details lookup, and a request counter drops late answers. Add,
 * edit and import reload both groups and products after a successful dialog, while delete reloads
 * only the product list.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Import;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Справочник товаров со строкой остатка и историей партий и движений.</summary>
public partial class ProductsViewModel : ObservableObject, ILoadable
{
    private readonly ProductService _products;

    private readonly NamedReferenceService<Unit> _units;

    private readonly NamedReferenceService<ProductGroup> _productGroups;

    /// <summary>
    /// Handed to the import dialog's view model; reading the file itself goes through a static
    /// method.
    /// </summary>
    private readonly TableImportService _tables;

    /// <summary>Отодвигает перезагрузку списка при наборе в поиске.</summary>
    private readonly Debouncer _debouncer = new(TimeSpan.FromMilliseconds(300));

    /// <summary>Группы для фильтра; первой идёт «Все группы».</summary>
    [ObservableProperty] private List<GroupFilter> groups = [AllGroups];

    /// <summary>Выбранная группа.</summary>
    [ObservableProperty] private GroupFilter selectedGroup = AllGroups;

    /// <summary>Строки списка.</summary>
    [ObservableProperty] private List<ProductStockItem> items = [];

    /// <summary>Товар, выбранный в списке.</summary>
    [ObservableProperty] private ProductStockItem? selected;

    /// <summary>Партии по выбранному товару.</summary>
    [ObservableProperty] private List<BatchRow> batches = [];

    /// <summary>Движения по выбранному товару.</summary>
    [ObservableProperty] private List<MovementRow> movements = [];

    /// <summary>Количество последних движений, показанных по товару.</summary>
    public const int MovementsShown = 100;

    /// <summary>Номер последнего запроса деталей по выбору.</summary>
    private readonly Latest _details = new();

    /// <summary>Строка поиска.</summary>
    [ObservableProperty] private string? search;

    /// <summary>Показывать только товары с остатком.</summary>
    [ObservableProperty] private bool onlyInStock;

    /// <summary>Сколько позиций и на какую сумму.</summary>
    [ObservableProperty] private string? summary;

    public ProductsViewModel(ProductService products, NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups, TableImportService tables)
    {
        _products = products;
        _units = units;
        _productGroups = groups;
        _tables = tables;
    }

    /// <summary>Загружает группы и товары.</summary>
    public async Task LoadAsync()
    {
        // The group id is captured before Groups is replaced so the same group can be chosen
        // again; if that group is gone, the filter falls back to the all-groups entry, whose
        // GroupId is null.
        var keepGroup = SelectedGroup.GroupId;
        var current = Groups;
        var list = new List<GroupFilter> { AllGroups };
        list.AddRange((await _productGroups.ListAsync()).Select(g => new GroupFilter(g.Name, g.Id)));
        Groups = Rows.Keep(current, list);
        // Assigning a different group also schedules a debounced refresh through
        // OnSelectedGroupChanged, on top of the direct refresh below.
        SelectedGroup = Groups.FirstOrDefault(g => g.GroupId == keepGroup) ?? AllGroups;
        await RefreshAsync();
    }

    /// <summary>Перезагружает список по текущим фильтрам.</summary>
    private async Task RefreshAsync()
    {
        // Selection is restored by product id: the same product if it is still listed, otherwise
        // the first row, or null for an empty list.
        var keep = Selected?.Product.Id;
        var old = Items;
        var loaded = await _products.SearchAsync(Search, SelectedGroup.GroupId, OnlyInStock);
        Items = Rows.Keep(old, loaded);
        Selected = Items.FirstOrDefault(i => i.Product.Id == keep) ?? Items.FirstOrDefault();
        // Counts the shown rows and sums their StockValue, so the total follows the current
        // filters.
        Summary = $"{Items.Count} {RuWords.Plural(Items.Count, "позиция", "позиции", "позиций")}, " +
                  $"остаток по закупке {Money.FormatRubShort(Items.Sum(i => i.StockValue))}";
        // If the selection was already null, assigning null again raises no change event, so the
        // details are cleared here directly.
        if (Selected is null) ShowDetails(null);
    }

    /// <summary>
    /// Search, the in-stock flag and the group all reload through the debouncer instead of querying
    /// on each change.
    /// </summary>
    partial void OnSearchChanged(string? value) => _debouncer.Run(RefreshAsync);

    partial void OnOnlyInStockChanged(bool value) => _debouncer.Run(RefreshAsync);

    partial void OnSelectedGroupChanged(GroupFilter value) => _debouncer.Run(RefreshAsync);

    partial void OnSelectedChanged(ProductStockItem? value) => ShowDetails(value);

    /// <summary>Ищет партии и движения выбранного товара.</summary>
    private async void ShowDetails(ProductStockItem? item)
    {
        // The number is taken before any await, so a lookup started later always holds a later
        // number than one still in flight.
        var number = _details.Next();
        var unit = item?.Product.Unit?.Name;
        // A null item yields empty lists without querying the service.
        var batches = (item is null ? [] :
            (await _products.GetBatchesAsync(item.Product.Id))
            .Select(b => new BatchRow(b, unit)).ToList());
        // Only the first MovementsShown (100) entries returned by the service are turned into
        // rows.
        var moves = (item is null ? [] :
            (await _products.GetMovementsAsync(item.Product.Id))
            .Take(MovementsShown).Select(m => new MovementRow(m, unit)).ToList());
        // поздний ответ поиска по другому товару не перетирает свежий
        if (!_details.Is(number)) return;
        Batches = batches;
        Movements = moves;
    }

    /// <summary>Добавляет товар.</summary>
    [RelayCommand]
    private async Task Add()
    {
        // Passing null opens the editor for a new product.
        var editor = await ProductEditorViewModel.CreateAsync(_products, _units, _productGroups, null);
        // Groups and products are reloaded only when the dialog reports success.
        if (EditDialog.Open(editor)) await LoadAsync();
    }

    /// <summary>Меняет выбранный товар.</summary>
    [RelayCommand]
    private async Task Edit()
    {
        if (Selected is null) { Dialogs.Warning("Выберите товар в списке."); return; }
        // The editor receives the product freshly read by id rather than the list row.
        var editor = await ProductEditorViewModel.CreateAsync(
            _products, _units, _productGroups, await _products.GetAsync(Selected.Product.Id));
        if (EditDialog.Open(editor)) await LoadAsync();
    }

    /// <summary>Удаляет выбранный товар.</summary>
    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is null) { Dialogs.Warning("Выберите товар в списке."); return; }
        if (!Dialogs.Confirm($"Удалить товар «{Selected.Product.Title}»? " +
                             "Его можно будет вернуть из корзины.")) return;
        await _products.DeleteAsync(Selected.Product.Id);
        // Only the product list is reloaded, because deleting a product leaves the groups
        // unchanged.
        await RefreshAsync();
    }

    /// <summary>Загружает товары из файла Excel.</summary>
    [RelayCommand]
    private async Task Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Товары из файла Excel",
            Filter = "Таблицы Excel (*.xlsx;*.xls)|*.xlsx;*.xls",
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and no result (null) end the
        // command.
        if (dialog.ShowDialog() != true) return;
        TableFile file;
        // The file is read on a thread-pool thread; a ServiceException is shown as a warning,
        // while any other exception propagates.
        try { file = await Task.Run(() => TableImportService.ReadProducts(dialog.FileName)); }
        catch (ServiceException e) { Dialogs.Warning(e.Message); return; }
        var vm = TableImportViewModel.Products(_tables, file);
        // A cancelled dialog or a missing result skips the reload and the result message.
        if (!EditDialog.Open(vm) || vm.Result is null) return;
        await LoadAsync();
        TableImportViewModel.ShowResult(vm.Result);
    }

    /// <summary>Отбор групп «Все группы» для списка.</summary>
    private static readonly GroupFilter AllGroups = new("Все группы", null);
}
