/*
 * Backs the dialog that either accepts tires into storage or edits an existing storage record.
 * CreateAsync must be used to build it: it loads settings, catalog names and free places, then
 * fills fields from the edited record or from a previous storage, and only then sets _ready and
 * runs Recount once. Change handlers for size, season, months, rims, brand and model feed Recount
 * and CatalogSeason, which compute the term and price through TireStorageService.Quote for new
 * records. For an existing record the term and price stay as stored and only an info line is
 * shown. SaveAsync validates the inputs, builds TireStorageData and calls AcceptAsync or
 * UpdateAsync, keeping the result in Saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Tires;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Принятие шин на хранение либо правка условий уже принятых шин: клиент и авто, наряд, шины,
/// сезон, протектор, комплектность и место. Срок хранения и цена считаются по настройкам дополнения.
/// </summary>
public partial class TireStorageEditorViewModel : EditorViewModel
{
    private readonly TireStorageService _tires;
    private readonly OrderServices _s;
    private readonly TireStorage? _storage;
    /// <summary>
    /// Stays false while CreateAsync assigns the initial values. CatalogSeason, Recount's quoting
    /// and the order reload on car change skip their work until it is set.
    /// </summary>
    private bool _ready;
    private TireSettings _settings = TireSettings.Default;
    /// <summary>
    /// Has no brands or sizes until CreateAsync loads the catalog names into it.
    /// </summary>
    private TireNames _names = new(Array.Empty<(string, string)>(), null!);
    private TireStorageEditorViewModel(TireStorageService tires, OrderServices services, TireStorage? storage)
    {
        _tires = tires; _s = services; _storage = storage;
    }

    /// <summary>Создание: storage — правка принятых шин (null — приём); from — прошлое хранение,
    /// с которого берутся клиент, авто, размер и место.</summary>
    public static async Task<TireStorageEditorViewModel> CreateAsync(TireStorageService tires, OrderServices services, TireStorage? storage, TireStorage? from)
    {
        var editor = new TireStorageEditorViewModel(tires, services, storage);
        editor._settings = await tires.GetSettingsAsync();
        editor._names = await tires.NamesAsync();
        editor.BrandNames = editor._names.Brands;
        editor.SizeNames = editor._names.Sizes;
        // Passes the edited record's id, or 0 when accepting new tires.
        var places = await tires.FreePlacesAsync(storage?.Id ?? 0);
        editor.Places = places;

        // The client and car come from the edited record first, otherwise from the previous
        // storage. This runs while _ready is false, so orders load only through SetClientAsync's
        // own call.
        if (storage is not null || from is not null)
        {
            var source = storage ?? from!;
            var client = await services.Clients.GetAsync(source.ClientId);
            await editor.SetClientAsync(client, source.CarId);
        }
        if (storage is not null)
        {
            editor.WheelCount = storage.WheelCount.ToString(CultureInfo.InvariantCulture);
            editor.OnRims = storage.OnRims;
            editor.TireBrand = storage.TireBrand;
            editor.TireModel = storage.TireModel;
            editor.Size = storage.Size;
            editor.Season = storage.Season;
            // The stored tread is split back into four wheels. For example "6 · 5 · 5" gives 6, 5,
            // 5 and null. A null or empty value gives a single empty part, which At turns into
            // null.
            var parts = (storage.Tread ?? "").Split('·', StringSplitOptions.TrimEntries);
            (editor.Tread1, editor.Tread2, editor.Tread3, editor.Tread4) = (At(parts, 0), At(parts, 1), At(parts, 2), At(parts, 3));
            editor.Defects = storage.Defects;
            editor.WithBolts = storage.WithBolts;
            editor.WithCaps = storage.WithCaps;
            editor.WithLocks = storage.WithLocks;
            editor.Place = storage.Place;
            editor.Comment = storage.Comment;
        }
        else
        {
            // The months default comes from the settings. If the previous storage held winter
            // tires, summer is suggested; otherwise the season is left unset so the user must pick
            // it. The place falls back to the first free one, or null if none are free.
            editor.Months = editor._settings.DefaultMonths.ToString(CultureInfo.InvariantCulture);
            editor.Season = from is not null && TireStorageService.IsWinter(from.Season) ? TireSeason.Summer : null;
            editor.OnRims = from?.OnRims ?? false;
            editor.Size = from?.Size;
            editor.Place = from?.Place ?? places.FirstOrDefault();
        }
        // _ready is set only after every field is filled, so the single Recount below sees the
        // complete state.
        editor._ready = true;
        editor.Recount();
        return editor;
    }

    /// <summary>
    /// Returns null both for a missing index and for an empty part.
    /// </summary>
    private static string? At(string[] parts, int index) => index < parts.Length && parts[index].Length > 0 ? parts[index] : null;

    public bool IsNew => _storage is null;
    public override string Title => IsNew ? "Принять шины на хранение" : $"Хранение шин № {_storage!.Id}";
    public override string SubmitCaption => IsNew ? "Принять" : "Сохранить";
    public override double DialogWidth => 660;

    /// <summary>Заведённый или изменённый залог — для окна и печати квитанции.</summary>
    public TireStorage? Saved { get; private set; }
    /// <summary>
    /// True when the "new order" choice (null Id) is selected or nothing is selected.
    /// </summary>
    public bool NewOrder => SelectedOrder?.Id is null;
    public Func<string, string> SizeNormalizer { get; } = TireSizes.Normalize;

    // --- клиент и авто (как в редакторе шиномонтажа) ---

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasClient), nameof(ClientCaption))]
    private Client? client;
    [ObservableProperty]
    private List<Car> cars = [];
    [ObservableProperty]
    private Car? selectedCar;
    [ObservableProperty]
    private List<OrderChoice> orders = [];
    [ObservableProperty]
    private OrderChoice? selectedOrder;

    public bool HasClient => Client is not null;
    public string ClientCaption => Client is null ? "не выбран" : Client.Name + "  " + Client.Phone;

    [RelayCommand]
    private async Task ChooseClient()
    {
        var picked = await ClientSelectViewModel.PickWithCarAsync(_s.Clients);
        // A cancelled pick returns null and leaves the current client untouched.
        if (picked is { } r) await SetClientAsync(r.Client, r.CarId);
    }

    private async Task SetClientAsync(Client? client, int? carId)
    {
        Client = client;
        var cars = await _s.Clients.GetCarsAsync(client!.Id);
        // The bound list gets the QuickAdd new-car entry, but the selection is taken from the
        // plain list. It picks the car matching carId, else the first car, else null.
        Cars = QuickAdd.WithNewCar(cars);
        SelectedCar = cars.FirstOrDefault(c => c.Id == carId) ?? cars.FirstOrDefault();
        await LoadOrdersAsync();
    }

    partial void OnSelectedCarChanged(Car? oldValue, Car? newValue)
    {
        // Choosing the new-car entry starts adding a car instead of reloading orders. AddCar then
        // restores a real selection.
        if (ReferenceEquals(newValue, QuickAdd.NewCar))
        {
            AddCar(oldValue);
            return;
        }
        if (_ready) _ = LoadOrdersAsync();
    }

    /// <summary>
    /// Runs as async void from the change handler. If adding is cancelled or no client is set, the
    /// previous car is selected again.
    /// </summary>
    private async void AddCar(Car? previous)
    {
        var car = Client is null ? null : await QuickAdd.AddCarAsync(_s, Client);
        if (car is not null && Client is not null) Cars = QuickAdd.WithNewCar(await _s.Clients.GetCarsAsync(Client.Id));
        SelectedCar = car is null ? previous : Cars.FirstOrDefault(c => c.Id == car.Id);
    }

    private async Task LoadOrdersAsync()
    {
        if (Client is null) return;
        // Only a positive car id is passed; the placeholder entry or no car sends null.
        var carId = SelectedCar is { Id: > 0 } selected ? selected.Id : (int?)null;
        var open = await _s.Orders.OpenForAsync(Client.Id, carId);
        // The first choice is always "new order" with a null id. If open orders exist, the first
        // of them is preselected: two open orders give three choices, and Orders[1] is chosen.
        Orders = new List<OrderChoice> { new(null, "новый наряд") }
            .Concat(open.Select(o => new OrderChoice(o.Order.Id, $"наряд № {o.Order.Id} от {o.Order.Date:dd.MM.yyyy} (открыт)")))
            .ToList();
        SelectedOrder = Orders.Count > 1 ? Orders[1] : Orders[0];
    }

    [ObservableProperty]
    private string wheelCount = "4";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WithoutRims))]
    private bool onRims;

    /// <summary>
    /// Inverse view of OnRims for a second option button. Setting it flips OnRims, which triggers
    /// Recount.
    /// </summary>
    public bool WithoutRims { get => !OnRims; set => OnRims = !value; }

    partial void OnOnRimsChanged(bool value) => Recount();

    /// <summary>Список из ТЕКУЩЕГО каталога, а не захардкоженные бренды и строки размеров.</summary>
    [ObservableProperty]
    private List<string> brandNames = [];
    [ObservableProperty]
    private List<string> modelNames = [];
    [ObservableProperty]
    private string? tireBrand;
    [ObservableProperty]
    private string? tireModel;
    [ObservableProperty]
    private string? size;
    [ObservableProperty]
    private List<string> sizeNames = [];

    partial void OnTireBrandChanged(string? value)
    {
        ModelNames = _names.ModelsOf(value);
        CatalogSeason();
    }

    partial void OnTireModelChanged(string? value) => CatalogSeason();

    partial void OnSizeChanged(string? value) => Recount();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSummer), nameof(IsWinterStudded), nameof(IsWinterNonStudded), nameof(IsAllSeason))]
    private TireSeason? season;
    /// <summary>
    /// Set only by the two explicit winter setters, so CatalogSeason can restore the studded or
    /// non-studded choice.
    /// </summary>
    private TireSeason? _winter;   // различие шип/нешип — только выбор пользователя; catalog: и то и другое

    partial void OnSeasonChanged(TireSeason? value) => Recount();

    /// <summary>
    /// These setters act like option buttons: assigning false is ignored and only true changes
    /// Season.
    /// </summary>
    public bool IsSummer { get => Season == TireSeason.Summer; set { if (value) Season = TireSeason.Summer; } }
    public bool IsWinterStudded { get => Season == TireSeason.WinterStudded; set { if (value) Season = _winter = TireSeason.WinterStudded; } }
    public bool IsWinterNonStudded { get => Season == TireSeason.WinterNonStudded; set { if (value) Season = _winter = TireSeason.WinterNonStudded; } }
    public bool IsAllSeason { get => Season == TireSeason.AllSeason; set { if (value) Season = TireSeason.AllSeason; } }
    /// <summary>Протектор — по четырём колёсам, в залоге пишется одной строкой через «·».</summary>
    [ObservableProperty]
    private string? tread1, tread2, tread3, tread4;
    [ObservableProperty]
    private string? defects;
    [ObservableProperty]
    private bool withBolts;
    [ObservableProperty]
    private bool withCaps;
    [ObservableProperty]
    private bool withLocks;
    [ObservableProperty]
    private List<string> places = [];
    [ObservableProperty]
    private string? place;
    [ObservableProperty]
    private string? comment;

    public bool ByMonths => _settings.Mode == TireStorageMode.Days;

    [ObservableProperty]
    private string? months;

    partial void OnMonthsChanged(string? value) => Recount();

    [ObservableProperty]
    private DateTime? untilDate;

    [ObservableProperty]
    private string? price;

    [ObservableProperty]
    private string? termText;
    [ObservableProperty]
    private string? priceHint;

    /// <summary>
    /// When the catalog knows the model, Summer and AllSeason map directly. Any other catalog
    /// season keeps the user's last winter choice, or the current season if it is already winter,
    /// or else clears it so the user must choose.
    /// </summary>
    private void CatalogSeason()
    {
        if (!_ready) return;
        var catalog = TireCatalog.Model(TireBrand, TireModel)?.Season;
        if (catalog is null) return;
        Season = catalog switch
        {
            TireCatalogSeason.Summer => TireSeason.Summer,
            TireCatalogSeason.AllSeason => TireSeason.AllSeason,
            _ => _winter ?? (Season is { } s && TireStorageService.IsWinter(s) ? s : (TireSeason?)null),
        };
        // Setting Season already triggers Recount through OnSeasonChanged. This call also covers
        // the case where the season value did not change.
        Recount();
    }

    private void Recount()
    {
        // During initialisation, or when editing, nothing is recalculated. For an edited record
        // only the info line is rebuilt from the stored date, price and order.
        if (!_ready || !IsNew)
        {
            // Принятые шины: срок и цена уже зафиксированы в квитанции и включены в наряд —
            // пересчёт их менять не должен; инфо-строка без перезаписи.
            if (_storage is { } s)
            {
                var rub = s.Price > 0 ? ", " + Money.FormatRub(s.Price) : "";
                var order = s.WorkOrderId is { } w ? $" — наряд № {w}" : "";
                TermText = $"до {s.Until:dd.MM.yyyy}{rub}{order} (срок и цену после приёма не меняют)";
            }
            return;
        }
        // A non-numeric, zero or negative months entry becomes null before it is handed to Quote.
        var months = int.TryParse(Months, out var m) && m > 0 ? m : (int?)null;
        var diameter = TireStorageService.DiameterOf(Size);
        // The term and price are not quoted until a diameter can be read from the size. The hint
        // tells whether the size is empty or simply not understood.
        if (diameter is null)
        {
            TermText = string.IsNullOrWhiteSpace(Size)
                ? "Укажите размер — например 205/55 R16 или просто 205 55 16: по диаметру (16) цена хранения."
                : $"Не понятен размер «{Size.Trim()}» — пишите как удобно: 205/55 R16, 205 55 16, 205\\55 16 — или выберите из списка ▾.";
            return;
        }
        if (Season is not { } seasonValue)
        {
            // When the catalog marks the model as winter, the prompt asks only for studded versus
            // non-studded.
            TermText = TireCatalog.Model(TireBrand, TireModel)?.Season == TireCatalogSeason.Winter
                ? "Зимние шины: отметьте, шипованные или нешипованные — по сезону срок хранения."
                : "Отметьте сезон шин — по нему срок хранения.";
            return;
        }
        var quote = TireStorageService.Quote(_settings, seasonValue, diameter.Value, OnRims, _s.Clock.Now, months);
        UntilDate = quote.Until;
        TermText = $"По настройкам: {quote.Term}. Сдали в самом конце сезона — поменяйте срок и цену.";
        // A quoted price overwrites the field only when it is positive. Otherwise the price the
        // user typed is kept, and the hint asks for one when settings have none for this diameter.
        Price = quote.Price > 0 ? Money.ToInput(quote.Price) : Price;
        PriceHint = quote.HasPrice
            ? $"«{quote.Line}» — по цене из настроек; можно изменить."
            : $"Для диаметра {diameter} (R{diameter}) нет цены в настройках дополнения — впишите цену (0 — без оплаты).";
    }

    protected override async Task SaveAsync()
    {
        // Checks run in a fixed order: client, wheel count, months (only for new records with
        // ByMonths), then season. The first failure is raised as a ServiceException.
        if (Client is null) throw new ServiceException("Выберите клиента.");
        if (!int.TryParse(WheelCount, out var wheels)) throw new ServiceException("Колёс — число, например 4.");
        int? monthsValue = null;
        if (IsNew && ByMonths)
        {
            if (!int.TryParse(Months, out var months)) throw new ServiceException("Месяцев хранения — число, например 6.");
            monthsValue = months;
        }
        if (Season is not { } season)
            throw new ServiceException("Отметьте сезон шин: летние, зимние шипованные, зимние нешипованные или всесезонные.");
        // Blank treads are dropped before joining. For example "6", "", " 5.5 " and null give "6 ·
        // 5.5".
        var tread = string.Join(" · ", new[] { Tread1, Tread2, Tread3, Tread4 }.Select(t => t?.Trim()).Where(t => !string.IsNullOrEmpty(t)));
        // A car id is sent only when it is positive, so the new-car placeholder or no selection
        // sends null.
        var data = new TireStorageData(_storage?.Id ?? 0, Client.Id, SelectedCar is { Id: > 0 } ? SelectedCar.Id : null,
            wheels, OnRims, TireBrand, TireModel, Size, season, tread, Defects, WithBolts, WithCaps, WithLocks, Place, Comment)
        {
            Months = monthsValue,
            Until = UntilDate,
            Price = IsNew ? Money.Parse(Price, "Цена хранения") : 0,
            OrderId = SelectedOrder?.Id,
        };
        // Saved holds the record returned by the service, for the caller to use after the dialog
        // closes.
        Saved = IsNew ? await _tires.AcceptAsync(data) : await _tires.UpdateAsync(data);
    }
}
