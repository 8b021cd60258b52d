/*
 * Models the database-wipe dialog, where checkboxes pick what to erase and the typed confirmation
 * word goes with the choice to BaseCleaner.CleanAsync. Some choices pull others in: the change
 * handlers for Products, Clients and References switch the dependent flags on. The *Free
 * properties tell the view whether a dependent box may still be unchecked, and
 * NotifyPropertyChangedFor refreshes them whenever a pulling flag changes. After a save, Result
 * holds the cleaner's summary.
 */
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Очистка базы — что именно стирать, и разовое слово подтверждения.</summary>
public partial class CleanupViewModel(BaseCleaner cleaner) : EditorViewModel
{
    private readonly BaseCleaner _cleaner = cleaner;

    public override string Title => "Очистка базы";
    public override string SubmitCaption => "Очистить";
    public override double DialogWidth => 640;

    // Что стирать по умолчанию — из CleanupChoice.Default.
    [ObservableProperty] public partial bool Orders { get; set; } = CleanupChoice.Default.Orders;
    [ObservableProperty] public partial bool Money { get; set; } = CleanupChoice.Default.Money;
    [ObservableProperty] public partial bool Stock { get; set; } = CleanupChoice.Default.Stock;
    [ObservableProperty] public partial bool Calls { get; set; } = CleanupChoice.Default.Calls;
    [ObservableProperty] public partial bool Shifts { get; set; } = CleanupChoice.Default.Shifts;
    [ObservableProperty] public partial bool AuditLog { get; set; } = CleanupChoice.Default.AuditLog;

    // На что ссылаются заказы, строки наряда и оплаты — удаляемое вместе с ними.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrdersFree), nameof(StockFree))]
    public partial bool Products { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrdersFree))]
    public partial bool Clients { get; set; }

    /// <summary>
    /// References turns on every flag except Calls and AuditLog, and it makes all six *Free
    /// properties false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrdersFree), nameof(StockFree), nameof(MoneyFree), nameof(ShiftsFree), nameof(ProductsFree), nameof(ClientsFree))]
    public partial bool References { get; set; }

    // Можно ли снять галочку — пока не выбрано то, что тянет её за собой.
    public bool OrdersFree => !Products && !Clients && !References;
    public bool StockFree => !Products && !References;
    public bool MoneyFree => !References;
    public bool ShiftsFree => !References;
    public bool ProductsFree => !References;
    public bool ClientsFree => !References;

    /// <summary>
    /// The handlers act only on true, so unticking Products leaves Orders and Stock ticked. For
    /// example, ticking Products sets Orders and Stock to true, and OrdersFree and StockFree become
    /// false.
    /// </summary>
    partial void OnProductsChanged(bool value) { if (value) Orders = Stock = true; }
    partial void OnClientsChanged(bool value) { if (value) Orders = true; }
    partial void OnReferencesChanged(bool value) { if (value) Orders = Money = Stock = Products = Clients = Shifts = true; }

    [ObservableProperty] public partial string? Word { get; set; }

    public string WordCaption => "Введите слово ОЧИСТИТЬ";

    /// <summary>Сколько что стёрли — для показа после.</summary>
    public string? Result { get; private set; }

    /// <summary>
    /// The nine flags are passed by position, so their order must match the parameter order of
    /// CleanupChoice. Word is passed on as typed.
    /// </summary>
    protected override async Task SaveAsync() =>
        Result = await _cleaner.CleanAsync(new(Orders, Money, Stock, Products, Clients, Calls, Shifts, AuditLog, References), Word);
}
