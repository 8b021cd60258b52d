/*
 * Keeps the directory of work packages and the editor for a single package. The list model loads
 * packages through WorkPackageService, filters them by name or comment, deletes them by Id and
 * opens a WorkPackageEditorViewModel that gets the same services. The editor turns each stored
 * item into a PackageItemRow that holds editable text, adds rows through the work and product
 * pickers and reorders them in Items. On save it converts every row with ToData, in list order,
 * and hands the result to the service.
 */
using System.Collections.ObjectModel;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Справочник «Комплексы работ»: именованные наборы работ (со своей ценой в комплексе) и товаров
/// (оборудования) со своим количеством.</summary>
public class WorkPackagesViewModel : ListViewModel<WorkPackage>
{
    private readonly WorkPackageService _packages;
    private readonly WorkCatalogService _works;
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;

    public WorkPackagesViewModel(WorkPackageService packages, WorkCatalogService works, ProductService products,
        NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups)
    {
        _packages = packages;
        _works = works;
        _products = products;
        _units = units;
        _groups = groups;
    }

    protected override Task<List<WorkPackage>> LoadItemsAsync() => _packages.ListAsync();

    /// <summary>
    /// A package matches the search when either its name or its comment does, as judged by Has.
    /// </summary>
    protected override bool Matches(WorkPackage p, string s) => Has(p.Name, s) || Has(p.Comment, s);

    protected override Task<EditorViewModel> CreateEditorAsync(WorkPackage item) =>
        Task.FromResult<EditorViewModel>(new WorkPackageEditorViewModel(
            _packages, _works, _products, _units, _groups, item));

    protected override Task DeleteItemAsync(WorkPackage item) => _packages.DeleteAsync(item.Id);

    protected override string DeleteQuestion(WorkPackage item) =>
        $"Удалить комплекс «{item.Name}»? Его можно будет вернуть из корзины.";

    /// <summary>Краткая сводка состава для списка справочника: «Замена масла ×2; Масло моторное ×4».
    /// Это сводка, а не первоисточник: сам комплекс — записи WorkPackageItem.</summary>
    public static string Describe(WorkPackage package) => string.Join("; ", package.Items.Select(i =>
        i.Work is { } work
            ? (work.Name + (i.Quantity == 1000 ? "" : $" ×{Qty.Format(i.Quantity)}") +
               (i.Price is { } p && p != work.Price ? $" ({Money.FormatRub(p)} в комплексе)" : ""))
            : $"{i.Product?.Name} ×{Qty.Format(i.Quantity)}"));
}

/// <summary>Строка состава: либо работа со своей ценой в комплексе, либо товар (оборудование) со
/// своим количеством. Количество хранится в тысячных долях.</summary>
public partial class PackageItemRow : ObservableObject
{
    /// <summary>
    /// Quantity arrives in thousandths and is shown as text. A null package price becomes an empty
    /// field, which means the price-list price applies.
    /// </summary>
    public PackageItemRow(Work? work, Product? product, long quantity, long? packagePrice = null)
    {
        Work = work;
        Product = product;
        QuantityText = Qty.Format(quantity);
        PackagePriceText = packagePrice is { } p ? Money.ToInput(p) : null;
    }

    public Work? Work { get; }
    public Product? Product { get; }
    public bool IsWork => Work != null;
    public string Kind => Work != null ? "Работа" : "Товар";
    /// <summary>
    /// Falls back to Product when there is no Work, so a row needs one of the two to have a title.
    /// </summary>
    public string Title => Work?.Name ?? Product!.Title;
    public string Price => Work != null ? Money.FormatRub(Work.Price) : "";
    public string UnitName => Product?.Unit?.Name ?? "";

    [ObservableProperty] public partial string QuantityText { get; set; }

    /// <summary>Цена услуги в этом комплексе — только по работам; пусто = по прайсу.</summary>
    [ObservableProperty] public partial string? PackagePriceText { get; set; }

    public PackageItemData ToData()
    {
        // Stays null for products and for an empty price field, which both mean the price list
        // applies.
        long? price = null;
        if (Work != null && !string.IsNullOrWhiteSpace(PackagePriceText))
        {
            // Неверный ввод цены не должен молча проскочить как «по прайсу».
            if (!Money.TryParse(PackagePriceText, out var parsed) || parsed < 0)
                throw new ServiceException($"Цена в комплексе «{Title}»: введите сумму, например 1200 или 1200,50 (пусто — по прайсу).");
            price = parsed;
        }
        // Works have no unit of their own, so quantity is parsed against a fractional unit named
        // "раз". Products use their own unit. The label gives the item's title to the parse error
        // message.
        return new PackageItemData(Work?.Id, Product?.Id,
            Qty.Parse(QuantityText, Product?.Unit ?? new Unit { Name = "раз", IsFractional = true },
                $"Количество «{Title}»"),
            // Равно прайсу — не копим ложных переопределений.
            price is { } p2 && p2 == Work?.Price ? null : price);
    }
}

public partial class WorkPackageEditorViewModel : EditorViewModel
{
    private readonly WorkPackageService _packages;
    private readonly WorkCatalogService _works;
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;
    private readonly WorkPackage? _package;

    public WorkPackageEditorViewModel(WorkPackageService packages, WorkCatalogService works, ProductService products,
        NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups, WorkPackage? package)
    {
        _packages = packages;
        _works = works;
        _products = products;
        _units = units;
        _groups = groups;
        _package = package;
        // A new package starts with an empty name and no items.
        Name = package?.Name ?? "";
        Comment = package?.Comment;
        // Rows are new objects, so editing them leaves the package's items untouched until
        // SaveAsync sends fresh data.
        foreach (var item in package?.Items ?? [])
            Items.Add(new PackageItemRow(item.Work, item.Product, item.Quantity, item.Price));
    }

    public override string Title => _package != null ? _package.Name : "Новый комплекс работ";
    public override double DialogWidth => 980;

    /// <summary>Состав: работы и оборудование в порядке, указанном здесь.</summary>
    public ObservableCollection<PackageItemRow> Items { get; } = [];

    [ObservableProperty] public partial string? Name { get; set; }
    [ObservableProperty] public partial string? Comment { get; set; }
    [ObservableProperty] public partial PackageItemRow? SelectedItem { get; set; }

    [RelayCommand]
    private async Task AddWork()
    {
        var picker = new WorkPickerViewModel(await _works.ListAsync());
        if (!Views.EditDialog.Open(picker) || picker.Picked is not { } work) return;
        // A new work row starts with the work's default quantity and no package price.
        var row = new PackageItemRow(work, null, work.DefaultQuantity);
        Items.Add(row);
        SelectedItem = row;
    }

    [RelayCommand]
    private async Task AddProduct()
    {
        var picked = await ProductPickerViewModel.PickAsync(_products, _units, _groups, allowCreate: false,
            onlyInStock: false);
        if (picked == null) return;
        // 1000 thousandths is one unit of the picked product.
        var row = new PackageItemRow(null, picked.Product, 1000, null);
        Items.Add(row);
        SelectedItem = row;
    }

    [RelayCommand] private void RemoveItem() { if (SelectedItem != null) Items.Remove(SelectedItem); }
    [RelayCommand] private void MoveUp() => Move(-1);
    [RelayCommand] private void MoveDown() => Move(1);

    /// <summary>
    /// Shifts the selected row by one position. For example, with three rows and the first
    /// selected, MoveUp gives a target of -1, so nothing happens. Selection is set again after the
    /// move so the same row stays highlighted.
    /// </summary>
    private void Move(int shift)
    {
        var item = SelectedItem;
        if (item == null) return;
        var index = Items.IndexOf(item);
        var to = index + shift;
        if (to < 0 || to >= Items.Count) return;
        Items.Move(index, to);
        SelectedItem = item;
    }

    /// <summary>
    /// Id 0 stands for a new package. The first row whose ToData throws stops the save before the
    /// service is called.
    /// </summary>
    protected override Task SaveAsync() => _packages.SaveAsync(_package?.Id ?? 0, Name, Comment,
        [.. Items.Select(i => i.ToData())]);
}
