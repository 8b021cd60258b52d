/*
 * Holds the client, car, free-text and discount fields of the work-order editor, plus commands
 * that edit the client and car cards and switch each discount between percent and rubles. Derived
 * strings are re-raised through NotifyPropertyChangedFor when their source changes. A unit toggle
 * rewrites the entered discount text so the amount is kept, then stores the unit in settings,
 * which DiscountUnitsAsync reads back as two flags.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvoRix.App.Views;
using VelvoRix.Services;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;

namespace VelvoRix.App.ViewModels;

public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    /// <summary>
    /// A status change re-raises the four listed properties, so editability and discount controls
    /// follow the status.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText),
        nameof(IsEditable), nameof(CanRemoveLines), nameof(CanChangeDiscounts))]
    public partial WorkOrderStatus OrderStatus { get; set; }
    [ObservableProperty] public partial DateTime? Date { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClientPhones))] public partial Client? Client { get; set; }
    [ObservableProperty] public partial List<Car> Cars { get; set; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CarDetails), nameof(HasCar))]
    public partial Car? SelectedCar { get; set; }

    /// <summary>
    /// Blank phones are dropped before joining, so a single number shows without a trailing comma;
    /// no client gives an empty string.
    /// </summary>
    public string ClientPhones => Client == null
        ? ""
        : string.Join(", ", new[] { Client.Phone, Client.Phone2 }
            .Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// A car with Id 0 or less counts as no car.
    /// </summary>
    public bool HasCar => SelectedCar is { Id: > 0 };

    public string CarDetails
    {
        get
        {
            var car = SelectedCar;
            // A missing VIN still shows a note, while a null year and a blank color or engine are
            // filtered out of the joined line.
            return car is not { Id: > 0 } ? ""
                : string.Join("   ·   ", new[] { string.IsNullOrWhiteSpace(car.Vin) ? "VIN не указан" : $"VIN {car.Vin}",
                    car.Year is { } year ? $"{year} г." : null, car.Color,
                    string.IsNullOrWhiteSpace(car.Engine) ? null : "двигатель " + car.Engine }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    public bool CanEditCards => !IsLimited && !IsOfficePc;

    [RelayCommand]
    private async Task EditClient()
    {
        if (Client == null || !CanEditCards) return;
        // The editor gets a freshly loaded copy, and Client is re-fetched only when the dialog is
        // accepted, so a cancelled edit leaves it unchanged.
        var editor = new ClientEditorViewModel(_s.Clients, await _s.Clients.GetAsync(Client.Id));
        if (EditDialog.Open(editor))
            Client = await _s.Clients.GetAsync(Client.Id);
    }

    [RelayCommand]
    private async Task EditCar()
    {
        if (Client == null || SelectedCar is not { Id: > 0 } car || !CanEditCards) return;
        var editor = await CarEditorViewModel.CreateAsync(_s.Cars, _s.Catalog, Client, car);
        if (!EditDialog.Open(editor)) return;
        // IsDirty is saved and restored around the reload, so swapping Cars and SelectedCar after
        // a card edit leaves the order's dirty state as it was.
        var dirty = IsDirty;
        _loading = true;
        Cars = QuickAdd.WithNewCar(await _s.Clients.GetCarsAsync(Client.Id));
        // Reselects by Id because the reloaded list holds new objects; if the car is gone,
        // SelectedCar becomes null.
        SelectedCar = Cars.FirstOrDefault(c => c.Id == car.Id);
        _loading = false;
        IsDirty = dirty;
    }

    [ObservableProperty] public partial string? MileageText { get; set; }
    [ObservableProperty] public partial string? Complaint { get; set; }
    [ObservableProperty] public partial string? Recommendations { get; set; }
    [ObservableProperty] public partial string? Comment { get; set; }
    [ObservableProperty] public partial DateTime? DueDate { get; set; }
    [ObservableProperty] public partial string? Completeness { get; set; }
    [ObservableProperty] public partial string? Damages { get; set; }
    [ObservableProperty] public partial string? ClientParts { get; set; }
    [ObservableProperty] public partial string? WorksDiscountText { get; set; }
    [ObservableProperty] public partial string? PartsDiscountText { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WorksDiscountUnit))]
    public partial bool WorksDiscountInRubles { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PartsDiscountUnit))]
    public partial bool PartsDiscountInRubles { get; set; }

    public string WorksDiscountUnit => WorksDiscountInRubles ? "₽" : "%";
    public string PartsDiscountUnit => PartsDiscountInRubles ? "₽" : "%";

    [RelayCommand]
    private Task ToggleWorksDiscountUnit()
    {
        // Переключение не меняет саму скидку: "20%" становится "4000 ₽"
        // и наоборот, иначе смена единицы незаметно меняет начисление.
        var sum = Works.Sum(w => w.Sum ?? 0);
        // Converted receives the unit before the flip, so it reads the text in the old unit.
        WorksDiscountText = Converted(WorksDiscountText, WorksDiscountInRubles, sum);
        WorksDiscountInRubles = !WorksDiscountInRubles;
        // Rubles are stored as RublesUnit and percent as null, matching the equality check in
        // DiscountUnitsAsync.
        return _s.Settings.SetAsync("Orders.WorksDiscountUnit",
            WorksDiscountInRubles ? RublesUnit : null);
    }

    [RelayCommand]
    private Task TogglePartsDiscountUnit()
    {
        var sum = Parts.Sum(p => p.Sum ?? 0);
        PartsDiscountText = Converted(PartsDiscountText, PartsDiscountInRubles, sum);
        PartsDiscountInRubles = !PartsDiscountInRubles;
        return _s.Settings.SetAsync("Orders.PartsDiscountUnit",
            PartsDiscountInRubles ? RublesUnit : null);
    }

    /// <summary>
    /// Any stored value other than RublesUnit, including none, means percent.
    /// </summary>
    private async Task<(bool works, bool parts)> DiscountUnitsAsync() =>
        (await _s.Settings.GetAsync("Orders.WorksDiscountUnit") == RublesUnit,
         await _s.Settings.GetAsync("Orders.PartsDiscountUnit") == RublesUnit);

    private static string? Converted(string? text, bool fromRubles, long sum)
    {
        var kopecks = Discount(sum, text, fromRubles);
        // A zero discount keeps blank text as is and clears any other text.
        if (kopecks == 0)
            return string.IsNullOrWhiteSpace(text) ? text : "";
        if (!fromRubles) return Money.ToInput(kopecks);
        // Percent is the discount times 100 over the total, both in the same units, rounded to two
        // places: 400000 of 2000000 gives 20.00; a zero total gives an empty field.
        return sum != 0
            ? Percent.Format(Math.Round((decimal)kopecks * 100 / sum, 2))
            : "";
    }

    [ObservableProperty] public partial PartsState PartsState { get; set; }

    [ObservableProperty] public partial Employee? DefaultExecutor { get; set; }

    [ObservableProperty] public partial WorkRow? SelectedWork { get; set; }
    [ObservableProperty] public partial PartRow? SelectedPart { get; set; }

    [ObservableProperty] public partial List<Payment> Payments { get; set; } = [];
    [ObservableProperty] public partial List<OrderHistoryRow> History { get; set; } = [];

    /// <summary>
    /// An _id of 0 is taken as an order not yet saved, which gets its own explanation.
    /// </summary>
    public string HistoryHint => _id == 0
        ? "Наряд ещё не сохранён — изменения появятся после «Сохранить»."
        : "Записей о наряде в журнале нет.";
}
