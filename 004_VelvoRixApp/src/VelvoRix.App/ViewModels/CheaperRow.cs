using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;

namespace VelvoRix.App.ViewModels;

/// <summary>One row of «Товар есть дешевле у другого поставщика»: what is on order now and the
/// supplier it could be bought from for less.</summary>
public sealed class CheaperRow(ReorderSuggestion suggestion)
{
    public ReorderSuggestion Suggestion { get; } = suggestion;
    public string Product => Suggestion.ProductTitle;
    public string Quantity => Qty.Format(Suggestion.Quantity);
    /// <summary>
    /// The expected arrival is left out when OldArrives is null.
    /// </summary>
    public string Now => $"«{Suggestion.FromSupplierName}», заказ № {Suggestion.FromOrder}: {Money.FormatRub(Suggestion.OldPrice)}" +
        (Suggestion.OldArrives is { } date ? $", ждём {date:dd.MM}" : "");
    /// <summary>
    /// Arrival date and place are each appended only when present; a blank or whitespace-only Place
    /// adds nothing, so no empty parentheses appear.
    /// </summary>
    public string Cheaper => $"«{Suggestion.ToSupplierName}»: {Money.FormatRub(Suggestion.Price)}" +
        (Suggestion.Arrives is { } d ? $", придёт {d:dd.MM}" : "") +
        (string.IsNullOrWhiteSpace(Suggestion.Place) ? "" : " (" + Suggestion.Place + ")");
    /// <summary>
    /// Labelled per unit, not for the whole Quantity.
    /// </summary>
    public string Saving => Money.FormatRub(Suggestion.Saving) + " за шт.";
}
