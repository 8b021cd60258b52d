using System.Collections.Generic;
using System.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Один match-блок в окне «запчасти → приход»: строка заказа сверху, ниже — строки
/// по ней, каждая с галочкой включения и выбором товара из автокомплита.
/// </summary>
public partial class SupplierOrderRow : ObservableObject
{
    /// <summary>
    /// check only suggests the initial state: a row with a receipt already made always starts
    /// unchecked.
    /// </summary>
    public SupplierOrderRow(SupplierOrderView view, bool check = false)
    {
        View = view;
        // One row per matched line of the order, in the view's order.
        Lines = view.Lines.Select(l => new SupplierLineRow(l)).ToList();
        // отмечаем только незагруженные — галочки у загруженных всё равно нет
        IsChecked = check && !IsLoaded;
    }

    public SupplierOrderView View { get; }
    public List<SupplierLineRow> Lines { get; }

    /// <summary>Приход уже есть — чекбокса нет, переделать такой order в новом окне нельзя.</summary>
    public bool CanCheck => !IsLoaded;

    /// <summary>По этому заказу уже есть приход.</summary>
    public bool IsLoaded => View.ReceiptId is not null;

    /// <summary>
    /// Empty for an order without a receipt, so nothing is shown next to it.
    /// </summary>
    public string LoadedText => View.ReceiptId is { } r ? $"уже в приходе № {r}" : "";

    [ObservableProperty]
    private bool _isChecked;
}

public partial class SupplierLineRow : ObservableObject
{
    public SupplierLineRow(SupplierLineMatch match)
    {
        Line = match.Line;
        Product = match.Product;
        // Whether the line is taken starts from the line's own default, and the user can change
        // it.
        Take = match.Line.TakenByDefault;
    }

    public SupplierOrderLine Line { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProductText), nameof(IsNew))]
    private Product? _product;

    [ObservableProperty]
    private bool _take;

    /// <summary>«Новый» — строку нет в каталоге; товар заведётся сам при проведении.</summary>
    public bool IsNew => Product is null;

    public string ProductText => Product?.Title ?? "новый товар — заведётся сам";
}
