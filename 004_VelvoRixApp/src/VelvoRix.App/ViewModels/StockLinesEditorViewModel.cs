/*
 * Edits a list of stock lines with a date and a reason, then passes them to a save delegate
 * supplied by the caller. The same editor can therefore serve whichever stock document the caller
 * wires in, with the caller's own title and reason caption. Rows are added through a product
 * picker and removed by selection, and nothing is written until SaveAsync runs the delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Services;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public partial class StockLinesEditorViewModel : EditorViewModel
{
    private readonly string _title, _reasonCaption;
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;
    private readonly Func<DateTime, string, IReadOnlyList<StockLineData>, Task> _save;

    public StockLinesEditorViewModel(
        string title, string reasonCaption,
        ProductService products, NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups,
        Func<DateTime, string, IReadOnlyList<StockLineData>, Task> save)
    {
        _title = title;
        _reasonCaption = reasonCaption;
        _products = products;
        _units = units;
        _groups = groups;
        _save = save;
        Lines = [];
    }

    public override string Title => _title;
    public override double DialogWidth => 860;

    public string ReasonCaption => _reasonCaption;

    [ObservableProperty]
    public partial DateTime? Date { get; set; } = DateTime.Today;

    [ObservableProperty]
    public partial string? Reason { get; set; }

    public ObservableCollection<StockLineRow> Lines { get; }

    [ObservableProperty]
    public partial StockLineRow? SelectedLine { get; set; }

    [RelayCommand]
    private async Task AddLine()
    {
        // Only products in stock are offered. A cancelled pick returns null and leaves the list
        // unchanged; otherwise the new row becomes the selection.
        var product = await ProductPickerViewModel.PickAsync(_products, _units, _groups, onlyInStock: true);
        if (product == null) return;
        var row = new StockLineRow(product);
        Lines.Add(row);
        SelectedLine = row;
    }

    [RelayCommand]
    private void RemoveLine()
    {
        // Does nothing when no row is selected.
        if (SelectedLine != null) Lines.Remove(SelectedLine);
    }

    /// <summary>
    /// A cleared date falls back to today, and the time part is dropped. Each row converts itself
    /// through ToData.
    /// </summary>
    protected override Task SaveAsync()
        => _save((Date ?? DateTime.Today).Date, Reason, Lines.Select(l => l.ToData()).ToList());
}
