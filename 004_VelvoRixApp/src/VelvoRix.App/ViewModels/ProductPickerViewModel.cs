using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Выбор товара из списка со строкой поиска.</summary>
public partial class ProductPickerViewModel : EditorViewModel
{
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;
    private readonly bool _onlyInStock;
    private readonly bool _allowCreate;

    /// <summary>Поиск идёт с задержкой за набором и не заваливает базу запросом на каждую букву.</summary>
    private readonly Debouncer _debouncer = new(TimeSpan.FromMilliseconds(300));

    [ObservableProperty] private string? search;
    [ObservableProperty] private List<ProductStockItem> results = [];
    [ObservableProperty] private ProductStockItem? selected;

    /// <summary>Номер последнего запроса поиска: ответы на прежние отбрасываются.</summary>
    private readonly Latest _latest = new();

    /// <summary>Строка поиска, с которой поиск отработал последний раз.</summary>
    private string? _shownFor;

    public ProductPickerViewModel(ProductService products, NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups, bool onlyInStock, bool allowCreate = true)
    {
        _products = products;
        _units = units;
        _groups = groups;
        _onlyInStock = onlyInStock;
        _allowCreate = allowCreate;
    }

    public override string Title => _onlyInStock ? "Товар со склада" : "Выбор товара";
    public override string SubmitCaption => "Выбрать";
    public override double DialogWidth => 860;

    public bool CanCreate => !_onlyInStock && _allowCreate;

    partial void OnSearchChanged(string? value) => _debouncer.Run(LoadAsync);

    public async Task LoadAsync()
    {
        var number = _latest.Next();
        var term = Search;
        var found = await _products.SearchAsync(term, onlyInStock: _onlyInStock);
        if (!_latest.Is(number)) return; // запрос поменялся, пока база отвечала
        _shownFor = term;
        Results = found;
        Selected = Results.FirstOrDefault(r => r.Product.Id == Selected?.Product.Id) ?? Results.FirstOrDefault();
    }

    /// <summary>Создать карточку в конце поиска — если нужного товара ещё нет.</summary>
    [RelayCommand]
    private async Task CreateProduct()
    {
        var editor = await ProductEditorViewModel.CreateAsync(_products, _units, _groups, null, Search?.Trim());
        if (!EditDialog.Open(editor) || editor.Saved is null) return;

        Search = editor.Saved.Article;
        Results = await _products.SearchAsync(Search, onlyInStock: false);
        Selected = Results.FirstOrDefault(r => r.Product.Id == editor.Saved.Id);
    }

    /// <summary>Результат окна: выбранный товар.</summary>
    public ProductStockItem? Picked { get; private set; }

    protected override async Task SaveAsync()
    {
        // Enter мог поймать окно до того, как из-за задержки догрузился поиск — доехать до результатов сами.
        if (!string.Equals(Search ?? "", _shownFor ?? "", StringComparison.Ordinal))
        {
            _debouncer.Cancel();
            await LoadAsync();
            Selected = Results.FirstOrDefault();
        }
        Picked = Selected ?? throw new ServiceException("Выберите товар в списке.");
    }

    /// <summary>Открывает окно выбора. <c>null</c> — окно закрыли без выбора.</summary>
    public static async Task<ProductStockItem?> PickAsync(
        ProductService products, NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups, bool onlyInStock, bool allowCreate = true)
    {
        var picker = new ProductPickerViewModel(products, units, groups, onlyInStock, allowCreate);
        await picker.LoadAsync();
        return EditDialog.Open(picker) ? picker.Picked : null;
    }
}
