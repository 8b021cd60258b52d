/*
 * Wraps one inventory line for editing: the book quantity is fixed from the line, while the
 * counted quantity is kept as the text the user types. Actual parses that text on demand, and
 * DifferenceText shows actual minus book, raising its change notification whenever ActualText
 * changes.
 */
using System;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка учётного листа инвентаризации: полки — «факт».</summary>
public partial class InventoryRow : ObservableObject
{
    public InventoryRow(InventoryLine line)
    {
        LineId = line.Id;
        Product = line.Product;
        Book = line.BookQuantity;
        // Sets the backing field directly, so no change notification is raised during
        // construction; it stays null when no count has been entered yet.
        actualText = line.ActualQuantity is { } actual ? Qty.Format(actual) : null;
    }

    public int LineId { get; }
    public Product Product { get; }
    public string UnitName => Product.Unit?.Name ?? "";
    public long Book { get; }
    public string BookText => Qty.Format(Book);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifferenceText))]
    private string? actualText;

    /// <summary>null - «факт» не введён.</summary>
    public long? Actual => string.IsNullOrWhiteSpace(ActualText) ? null : Qty.ParseCount(ActualText, Product.Unit, "Факт «" + Product.Name + "»");

    public string DifferenceText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ActualText))
            {
                return "";
            }

            try
            {
                // Parse failures arrive as ServiceException and are caught below, so a half-typed
                // value shows "?" instead of throwing the way Actual would.
                var diff = Qty.ParseCount(ActualText, Product.Unit, "Факт") - Book;
                // With book 10 and actual 7, diff is −3, giving a true minus sign followed by the
                // formatted 3; equal values show "сходится".
                return diff == 0 ? "сходится" : (diff > 0 ? "+" : "−") + Qty.Format(Math.Abs(diff));
            }
            catch (ServiceException)
            {
                return "?";
            }
        }
    }
}
