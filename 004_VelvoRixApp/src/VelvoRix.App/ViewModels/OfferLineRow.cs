using System;
using System.Collections.Generic;
using System.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>One shelf on offer from the supplier: what it costs, when it can be there, how much it has.</summary>
public sealed record OfferOption(OfferChoice Choice, DateTime Today)
{
    /// <summary>The day it can arrive, <see langword="null"/> when the supplier does not say.</summary>
    public DateTime? Arrives => Choice.Offer.Arrives(Today);

    /// <summary>The line shown for the offer; one without a date says so.</summary>
    public string Text
    {
        get
        {
            var parts = new[]
            {
                Arrives is { } d ? (d == Today.Date ? "сегодня" : $"{d:dd.MM}") : "срок не указан",
                Money.FormatRub(Choice.Offer.Price),
                Choice.Offer.Available is { } a ? "есть " + Qty.Format(a) : null,
                Choice.Offer.Place
            };
            // Blank parts are dropped so no separator is doubled: an offer with no stock figure
            // and no place shows only the date and the price.
            return string.Join(" · ", parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}

/// <summary>
/// One ordering position: an item, the offers found for it, and what is actually taken. A row may have no offers
/// — an item whose own card the supplier does not know.
/// </summary>
public partial class OfferLineRow : ObservableObject
{
    /// <summary>
    /// Builds one option per offer found for the row, with the same today, so every option judges
    /// "today" against the same date.
    /// </summary>
    public OfferLineRow(OfferRow row, DateTime today)
    {
        Row = row;
        Offers = row.Offers.Select(o => new OfferOption(o, today)).ToList();

        // Preselects the option whose choice equals the row's chosen one; if none matches, the row
        // starts with no offer and unticked.
        SelectedOffer = Offers.FirstOrDefault(o => o.Choice == row.Chosen);
        Take = SelectedOffer is not null;

        // The starting quantity is rounded to the chosen offer's multiplicity; with no offer, 0 is
        // passed as the multiplicity.
        QuantityText = Qty.Format(SupplierOrderingService.Rounded(row.Quantity, SelectedOffer?.Choice.Offer.Multiplicity ?? 0));
    }

    public OfferRow Row { get; }

    public Product Product => Row.Product;

    public List<OfferOption> Offers { get; }

    /// <summary>No offers at all → nothing to send.</summary>
    public bool HasOffers => Offers.Count > 0;

    /// <summary>The offer taken; <see langword="null"/> when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SumText), nameof(Note))]
    private OfferOption selectedOffer;

    /// <summary>Ticked when there is an offer to send.</summary>
    [ObservableProperty]
    private bool take;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SumText), nameof(Note))]
    private string quantityText;

    /// <summary>Parsed quantity; <see langword="null"/> when the text is not a number.</summary>
    public long? Quantity => SupplierParsing.Quantity(QuantityText) is { } q && q > 0 ? q : null;

    /// <summary>What this line will cost — price times the rounded quantity. Zero when there is no offer.</summary>
    public long Sum => SelectedOffer is { } o && Quantity is { } q ? Qty.Sum(q, o.Choice.Offer.Price) : 0;

    /// <summary>What to show next to the sum: empty when there is no offer at all.</summary>
    public string SumText => SelectedOffer is null ? "" : Money.FormatRub(Sum);

    /// <summary>Small print under the row, or an empty string when there is nothing to tell about it.</summary>
    public string Note
    {
        get
        {
            if (SelectedOffer is not { } o) return "нет у поставщика";

            var parts = new List<string>();

            // Multiplicity is in stored quantity units, so the pack note appears only when one
            // pack is more than a single unit.
            if (o.Choice.Offer.Multiplicity > Qty.FromUnits(1))
                parts.Add("продаётся по " + Qty.Format(o.Choice.Offer.Multiplicity));

            // The shortage note needs both figures; an unknown stock never warns.
            if (o.Choice.Offer.Available is { } avail && Quantity is { } wanted && avail < wanted)
                parts.Add("есть только " + Qty.Format(avail));

            // Both values are in the same stored units: for example, multiplicity 4 and quantity
            // 10 leave 2, so the warning shows.
            if (Quantity is { } q && q % o.Choice.Offer.Multiplicity != 0)
                parts.Add("количество не кратно — поставщик может не принять");

            return string.Join("; ", parts);
        }
    }

    /// <summary>Raised when the offer, the tick or the quantity of the row changes.</summary>
    public event Action Changed;

    partial void OnSelectedOfferChanged(OfferOption value)
    {
        // A new offer re-rounds the typed quantity to its multiplicity. Setting the text also
        // raises Changed, so one switch can notify twice.
        if (value is not null && Quantity is { } q)
            QuantityText = Qty.Format(SupplierOrderingService.Rounded(q, value.Choice.Offer.Multiplicity));
        Changed?.Invoke();
    }

    partial void OnTakeChanged(bool value) => Changed?.Invoke();

    partial void OnQuantityTextChanged(string value) => Changed?.Invoke();
}
