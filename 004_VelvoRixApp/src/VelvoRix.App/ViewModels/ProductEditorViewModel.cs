/*
 * Edits a product card and returns the saved product through Saved. CreateAsync loads units and
 * group names, builds the editor through the private constructor, and then decides whether the
 * marking block is shown. The constructor fills the bound fields from the product, or from
 * defaults when the product is null. SaveAsync packs these fields into ProductData for the product
 * service.
 */
using System.Windows;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

/// <summary>Редактирование карточки товара.</summary>
public partial class ProductEditorViewModel : EditorViewModel
{
    private readonly ProductService _products;
    /// <summary>
    /// Null means a new product; saving then sends Id 0 and a null Version.
    /// </summary>
    private readonly Product? _product;

    [ObservableProperty] private string? article;
    [ObservableProperty] private string? brand;
    [ObservableProperty] private string? name;

    [ObservableProperty] private Unit? selectedUnit;
    [ObservableProperty] private string? groupName;
    /// <summary>
    /// Kept as the entered text and converted by Money.ParseOptional only on save.
    /// </summary>
    [ObservableProperty] private string? manualPrice;
    [ObservableProperty] private string? comment;

    /// <summary>Показывать ли блок маркировки — если она включена на кассе или товар уже маркирован.</summary>
    public bool ShowMarking { get; private set; }

    [ObservableProperty] private bool isMarked;
    [ObservableProperty] private string? gtin;

    private ProductEditorViewModel(
        ProductService products, Product? product, List<Unit> units, List<string> groupNames)
    {
        _products = products;
        _product = product;
        Units = units;
        GroupNames = groupNames;

        Article = product?.Article ?? "";
        Brand = product?.Brand;
        Name = product?.Name ?? "";
        // Unit order: the product's own unit, then the unit named "шт", then the first unit. If
        // the list is empty the unit stays null, and SaveAsync throws a ServiceException.
        SelectedUnit = units.FirstOrDefault(u => u.Id == product?.UnitId)
                       ?? units.FirstOrDefault(u => u.Name == "шт")
                       ?? units.FirstOrDefault();
        GroupName = product?.ProductGroup?.Name;
        ManualPrice = product?.ManualPrice is { } price ? Money.ToInput(price) : null;
        Comment = product?.Comment;

        // Only Piece counts as marked, so any other stored kind shows as unchecked.
        IsMarked = product?.Marking == MarkingKind.Piece;
        Gtin = product?.Gtin;
    }

    /// <summary>Создаёт редактор карточки: загружает единицы измерения и группы,
    /// для новой карточки подставляет артикул, по которому её искали.</summary>
    public static async Task<ProductEditorViewModel> CreateAsync(
        ProductService products, NamedReferenceService<Unit> units,
        NamedReferenceService<ProductGroup> groups, Product? product, string? article = null)
    {
        // Both lists are awaited before construction because the constructor cannot await.
        var editor = new ProductEditorViewModel(
            products, product, await units.ListAsync(), (await groups.ListAsync()).Select(g => g.Name).ToList());
        // The search article replaces the product's own article, which for a new product is empty.
        if (article is not null)
            editor.Article = article;
        // Уже маркированный товар держит блок маркировки в любом случае.
        editor.ShowMarking = editor.IsMarked
                             || Application.Current is App
                             && await App.Services.GetRequiredService<KktService>().MarkingAsync();
        return editor;
    }

    public override string Title => _product?.Title ?? "Новый товар";

    /// <summary>Результат окна: сохранённый товар.</summary>
    public Product? Saved { get; private set; }

    public IReadOnlyList<Unit> Units { get; }
    public IReadOnlyList<string> GroupNames { get; }

    protected override async Task SaveAsync()
    {
        Saved = await _products.SaveAsync(new ProductData(_product?.Id ?? 0, Article, Brand, Name,
            (SelectedUnit ?? throw new ServiceException("Выберите единицу измерения.")).Id, GroupName,
            Money.ParseOptional(ManualPrice, "Ручная цена"), Comment)
        {
            // Marking is null when the block is hidden; when shown, the checkbox sends Piece or
            // None.
            Version = _product?.Version,
            Marking = ShowMarking ? IsMarked ? MarkingKind.Piece : MarkingKind.None : null,
            Gtin = Gtin,
        });
    }
}
