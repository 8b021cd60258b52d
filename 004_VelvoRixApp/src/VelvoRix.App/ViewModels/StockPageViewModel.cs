/*
 * Hosts six stock sub-page view models as tabs and loads only the selected one. Setting
 * SelectedTabIndex raises a change for Current and calls Reload, which loads that tab and then
 * refreshes ToOrder from ReorderService. LoadAsync does the same for the current tab and is
 * awaited by its caller. Tab maps indexes to pages.
 */
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class StockPageViewModel : ObservableObject, ILoadable, ITabbedPage
{
    public const int ReceiptsTab = 0;
    public const int ProductsTab = 1;
    /// <summary>
    /// These constants must match the switch in Tab, where 0 and any unmapped index resolve to
    /// Receipts.
    /// </summary>
    public const int ShortagesTab = 5;

    private readonly ReorderService reorder;

    public StockPageViewModel(
        ProductsViewModel products,
        ReceiptsViewModel receipts,
        WriteOffsViewModel writeOffs,
        SupplierReturnsViewModel returns,
        InventoriesViewModel inventories,
        ShortagesViewModel shortages,
        ReorderService reorder)
    {
        this.reorder = reorder;
        Shortages = shortages;
        Products = products;
        Receipts = receipts;
        WriteOffs = writeOffs;
        Returns = returns;
        Inventories = inventories;
    }

    [ObservableProperty] private int toOrder;

    public ShortagesViewModel Shortages { get; }
    public ProductsViewModel Products { get; }
    public ReceiptsViewModel Receipts { get; }
    public WriteOffsViewModel WriteOffs { get; }
    public SupplierReturnsViewModel Returns { get; }
    public InventoriesViewModel Inventories { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Current))]
    private int selectedTabIndex;

    /// <summary>
    /// Reload is async void, so the property setter returns before loading finishes.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value) => Reload(value);

    public object Current => Tab(SelectedTabIndex);

    public async Task LoadAsync()
    {
        await Tab(SelectedTabIndex).LoadAsync();
        // The reorder count is refreshed after each tab load, since that tab's work may change it.
        ToOrder = await reorder.CountAsync();
    }

    private async void Reload(int index)
    {
        await Tab(index).LoadAsync();
        ToOrder = await reorder.CountAsync();
    }

    /// <summary>
    /// For example, 5 gives Shortages, while 7 or -1 falls through to Receipts.
    /// </summary>
    private ILoadable Tab(int index) => index switch
    {
        1 => Products,
        2 => WriteOffs,
        3 => Returns,
        4 => Inventories,
        5 => Shortages,
        _ => Receipts,
    };
}
