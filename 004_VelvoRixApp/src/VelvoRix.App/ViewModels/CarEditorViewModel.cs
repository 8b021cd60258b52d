using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class CarEditorViewModel : EditorViewModel
{
    readonly CarService _cars;
    readonly CarCatalogService _catalog;
    readonly Client _owner;
    readonly Car? _car;       // null — создание, передан — правка
    List<CarMake> _makes = [];
    readonly Latest _models = new();  // загрузка списка моделей — последний запрос выигрывает

    /// <param name="car">null — создание, передан — правка.</param>
    private CarEditorViewModel(CarService cars, CarCatalogService catalog, Client owner, Car? car)
    {
        _cars = cars;
        _catalog = catalog;
        _owner = owner;
        _car = car;

        Make = car?.Make ?? "";
        Model = car?.Model;
        Year = car?.Year?.ToString();
        PlateNumber = car?.PlateNumber;
        Vin = car?.Vin;
        Color = car?.Color;
        Engine = car?.Engine;
        Comment = car?.Comment;
    }

    /// <summary>Асинхронный фабричный метод: загружает список марок из каталога.</summary>
    public static async Task<CarEditorViewModel> CreateAsync(CarService cars,
        CarCatalogService catalog, Client owner, Car? car)
    {
        var editor = new CarEditorViewModel(cars, catalog, owner, car);
        editor._makes = await catalog.ListMakesAsync();
        editor.MakeNames = [.. editor._makes.Select(m => m.Name)];
        await editor.LoadModelsAsync();
        return editor;
    }

    /// <summary>Предзаполнить поля из свободного текста записи («BMW X5 Е777КХ66»).</summary>
    public async Task PrefillAsync(string? carText)
    {
        if (string.IsNullOrWhiteSpace(carText)) return;

        var guess = await _catalog.GuessAsync(carText);

        string? rest = guess.Rest;
        if (guess.Make is { } makeName)
        {
            Make = makeName;
            await LoadModelsAsync();     // подгрузить модели, иначе выбор не сохранится
            Model = guess.Model ?? rest; // нет модели в каталоге — остаток в поле как есть
            rest = guess.Model is null ? null : rest;
        }
        Year = guess.Year?.ToString();
        PlateNumber = guess.Plate;
        Vin = guess.Vin;
        Color = guess.Color;

        // Угадать марку по тексту не вышло или остался неразобранный текст —
        // исходный текст запомним в комментарий.
        if (guess.Make is null || rest is not null)
            Comment = $"Из записи: «{carText.Trim()}»";
    }

    public override string Title => _car is null
        ? $"Новый автомобиль: {_owner.Name}"
        : _car.Title;

    /// <summary>Создание автомобиля — сразу в парк выбранного клиента.</summary>
    public bool ToPark { get; set; }

    [ObservableProperty] List<string> _makeNames = [];
    [ObservableProperty] List<string> _modelNames = [];

    /// <summary>Ввод происходит прямо в редактируемом поле.</summary>
    [ObservableProperty] string _make = "";
    [ObservableProperty] string? _model;

    [ObservableProperty] private string? _year;
    [ObservableProperty] private string? _plateNumber;
    [ObservableProperty] private string? _vin;
    [ObservableProperty] private string? _color;
    [ObservableProperty] private string? _engine;
    [ObservableProperty] private string? _comment;

    partial void OnMakeChanged(string value) => ReloadModels();
    async void ReloadModels() => await LoadModelsAsync();

    async Task LoadModelsAsync()
    {
        var stamp = _models.Next();
        var make = _makes.FirstOrDefault(m =>
            string.Equals(m.Name, Make?.Trim(), StringComparison.CurrentCultureIgnoreCase));
        List<string> names = make is null ? []
            : [.. (await _catalog.ListModelsAsync(make.Id)).Select(m => m.Name)];

        // Пока загружались, пользователь успел переключить марку дальше — этот список устарел.
        if (_models.Is(stamp)) ModelNames = names;
    }

    protected override async Task SaveAsync()
    {
        // Марку и модель приводим к написанию из каталога при точном совпадении;
        // не найденное в каталоге сохраняется как введено.
        var make = NameMatcher.Exact(MakeNames, Make);
        if (make is not null && make != Make)
        {
            Make = make;
            await LoadModelsAsync();   // модели выбора должны относиться к ЭТОЙ марке
        }

        if (NameMatcher.Exact(ModelNames, Model) is { } model) Model = model;

        int? year = null;
        if (!string.IsNullOrWhiteSpace(Year))
        {
            if (!int.TryParse(Year.Trim(), out var parsed))
                throw new ServiceException("Год выпуска — четыре цифры, например 2015.");
            year = parsed;
        }

        var data = new CarData(_car?.Id ?? 0, Make, Model, year,
            PlateNumber, Vin, Color, Engine, Comment) { Version = _car?.Version };

        try
        {
            await _cars.SaveAsync(data, _owner.Id, ToPark);
        }
        // Госномер уже записан за машиной другого владельца. Молча перезаписывать
        // нельзя — спрашиваем, сменила ли машина владельца.
        catch (CarBelongsToAnotherClientException occupied)
        {
            var move = Dialogs.Confirm(
                $"{occupied.Message}\n\nМашина сменила владельца? Перенести её к клиенту «{_owner.Name}»?\n"
                + "История ремонтов и прежних владельцев сохранится.");
            if (!move) throw new OperationCanceledException();

            // Перенос и остальные поля — одним вызовом.
            await _cars.TransferAndUpdateAsync(occupied.CarId, _owner.Id, data, ToPark);
        }
    }
}
