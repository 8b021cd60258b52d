/*
 * Builds the to-order list from the reorder service and sends the ticked part of it to a supplier.
 * LoadAsync wraps each reorder item in a row that is ticked by default and holds its quantity as
 * editable text, then writes a count summary. OrderFromSupplier parses the ticked rows into order
 * wishes and checks that some supplier can take orders. It then runs the purchase dialog, reports
 * its result and reloads the list. Both actions clear Error first, so only the latest problem is
 * shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// One to-order row. Each reminds what it is needed for — the jobs waiting for it and the stock that is
/// running out.
/// </summary>
public partial class ReorderRow : ObservableObject
{
    /// <summary>
    /// The suggested quantity is formatted as text so it can be edited and later parsed back with
    /// the product's unit.
    /// </summary>
    public ReorderRow(ReorderItem item)
    {
        Item = item;
        Take = true;
        QuantityText = Qty.Format(item.Suggested);
    }

    public ReorderItem Item { get; }

    public Product Product => Item.Product;

    /// <summary>Ticked by default: something that has run out is there to buy.</summary>
    [ObservableProperty] private bool take;

    [ObservableProperty] private string quantityText;

    public string Why
    {
        get
        {
            // Each reason is null when it doesn't apply. OfType<string> drops the nulls, so the
            // result is empty, one reason, or both joined by "; ".
            string[] reasons =
            [
                Item.ForOrders > 0 ? $"нарядам {Item.Orders}: {Qty.Format(Item.ForOrders)}" : null,
                Item.StockNote is not null ? "заканчивается — " + Item.StockNote : null
            ];
            return string.Join("; ", reasons.OfType<string>());
        }
    }
}

/// <summary>
/// The to-order list — what to buy from suppliers, and how much of it the jobs need.
/// </summary>
public partial class ShortagesViewModel : ObservableObject, ILoadable
{
    private readonly ReorderService _reorder;
    private readonly SupplierOrderingService _ordering;
    private readonly CheaperReorderService _cheaper;

    public ShortagesViewModel(ReorderService reorder, SupplierOrderingService ordering, CheaperReorderService cheaper)
    {
        _reorder = reorder;
        _ordering = ordering;
        _cheaper = cheaper;
    }

    [ObservableProperty] private List<ReorderRow> items = [];
    [ObservableProperty] private string error;
    [ObservableProperty] private string summary;

    public async Task LoadAsync()
    {
        Error = null;
        List<ReorderItem> all = await _reorder.ListAsync();
        Items = all.Select(i => new ReorderRow(i)).ToList();

        // Rows needed by jobs add a suffix to the summary. For example, 3 rows with 1 needed by
        // jobs give "Заказать: 3 позиции, ждут наряды: 1".
        int forOrders = Items.Count(r => r.Item.ForOrders > 0);
        Summary = Items.Count == 0
            ? "Заказывать нечего"
            : $"Заказать: {Items.Count} {RuWords.Plural(Items.Count, "позиция", "позиции", "позиций")}"
              + (forOrders > 0 ? $", ждут наряды: {forOrders}" : "");
    }

    [RelayCommand] private Task Refresh() => LoadAsync();

    /// <summary>
    /// Orders the ticked rows of the list at a supplier through the purchase dialog and reports what came of it.
    /// </summary>
    [RelayCommand]
    private async Task OrderFromSupplier()
    {
        Error = null;

        List<OrderWish> wishes = [];
        // The first quantity that fails to parse stops the whole order and shows its message. Rows
        // with a quantity of zero or less are skipped without an error.
        foreach (var r in Items.Where(r => r.Take))
        {
            try
            {
                long q = Qty.Parse(r.QuantityText, r.Product.Unit, $"Количество «{r.Product.Title}»");
                if (q > 0) wishes.Add(new OrderWish(r.Product, q));
            }
            catch (ServiceException e) { Error = e.Message; return; }
        }

        // This is reached when nothing is ticked or every ticked quantity is zero.
        if (wishes.Count == 0)
        {
            Error = "Отметьте галочкой, что заказать.";
            return;
        }

        List<Supplier> suppliers = await _ordering.SuppliersAsync();
        // With no supplier able to take orders, nothing is ordered and the user is told how to set
        // one up.
        if (suppliers.Count == 0)
        {
            Dialogs.Info("Заказывать из программы можно у поставщика, у которого настроен API с заказом, — сейчас "
                + "это Росско, АвтоЕвро, Армтек и Автотрейд.\n\nСправочники → Поставщики → карточка поставщика: "
                + "«Загрузка заказов по API» (ключи или логин и пароль), затем «Доставка и оплата для заказа…».");
            return;
        }

        var vm = new SupplierPurchaseViewModel(_ordering, suppliers, wishes, _cheaper);
        // If the dialog is cancelled or gives no result, the list is left untouched.
        if (!EditDialog.Open(vm) || vm.Result is not { } result) return;

        string where = $"приход № {result.Receipt.Id}";
        // The report depends on the receipt: a posted receipt, a receipt waiting for cash payment
        // on delivery, or a receipt that was only created. Any warning goes last.
        Dialogs.Info("Заказ № " + string.Join(", ", result.Numbers) + " отправлен поставщику.\n\n"
            + (result.Posted
                ? "Безнал: " + where + " проведён — запчасти встали в наряды. Пока поставщик их не передаст, в "
                  + "списке нарядов будет «едет»."
                : result.Receipt.PlannedPayment == SupplierPaymentMethod.Cash
                    ? "Наличные: " + where + " ждёт доставку (в приходах он красный). Когда привезут — проведите "
                      + "его и отдайте деньги."
                    : "Создан " + where + ".")
            + (result.Warning is null ? "" : "\n\n" + result.Warning));

        // The list is reloaded so it reflects what has just been ordered.
        await LoadAsync();
    }
}
