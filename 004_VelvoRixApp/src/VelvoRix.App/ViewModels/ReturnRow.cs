using VelvoRix.App.Infrastructure;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>One batch of the product and, optionally, how much to hand back from it. Blank count means leave it out.</summary>
public partial class ReturnRow(ReturnableBatch batch) : ObservableObject
{
    public ReturnableBatch Batch { get; } = batch;
    public string Title => Batch.Product.Title;
    public string UnitName => Batch.Product.Unit?.Name ?? "";
    public string Left => Qty.Format(Batch.QuantityLeft);

    [ObservableProperty] public partial string? QuantityText { get; set; }

    /// <summary>
    /// Blank or whitespace text yields null, so the batch is left out of the return. Otherwise the
    /// text is parsed in the product's unit, and the product name labels the value.
    /// </summary>
    public ReturnLineData? ToData() => string.IsNullOrWhiteSpace(QuantityText)
        ? null
        : new ReturnLineData(Batch.BatchId, Qty.Parse(QuantityText, Batch.Product.Unit, $"Количество «{Batch.Product.Name}»"));
}
