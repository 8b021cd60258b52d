using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Каталог марок и моделей автомобилей: список марок слева, модели выбранной
/// марки справа. Механик может добавлять, изменять и удалять записи.
/// </summary>
public partial class CarCatalogViewModel : ObservableObject, ILoadable
{
    private const string AllCountries = "Все страны";
    private const string AllKinds = "Все виды";

    private readonly CarCatalogService _catalog;

    public CarCatalogViewModel(CarCatalogService catalog)
    {
        _catalog = catalog;
    }

    /// <summary>Варианты фильтра по стране производителя.</summary>
    public IReadOnlyList<string> Countries { get; } = new[] { AllCountries }
        .Concat(CarCatalogService.Countries).ToList();

    /// <summary>Варианты фильтра по виду ТС; пустой каталог хранит этот единственный.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKinds))]
    public partial List<string> Kinds { get; set; } = new() { AllKinds };

    /// <summary>Фильтр по виду нужен, только если видов больше одного.</summary>
    public bool HasKinds => Kinds.Count > 2;

    /// <summary>Выбранный вид ТС ("Все виды" — без фильтра).</summary>
    [ObservableProperty]
    public partial string SelectedKind { get; set; } = AllKinds;

    /// <summary>Страна производителя, выбранная для фильтра ("Все страны" — без фильтра).</summary>
    [ObservableProperty]
    public partial string SelectedCountry { get; set; } = AllCountries;

    /// <summary>Строка поиска по названию марки или модели.</summary>
    [ObservableProperty]
    public partial string? Search { get; set; }

    /// <summary>Каталог марок целиком; фильтры применяются к нему в ApplyFilter.</summary>
    private List<CarMake> _makes = [];
    private ILookup<int, string> _modelNames = Array.Empty<CarModel>().ToLookup(m => m.CarMakeId, m => m.Name);

    /// <summary>Марки под текущий фильтр, по совпадению с поиском и алфавиту.</summary>
    [ObservableProperty]
    public partial List<CarMake> Makes { get; set; } = new();

    /// <summary>Выбранная марка — от неё зависит список моделей.</summary>
    [ObservableProperty]
    public partial CarMake? SelectedMake { get; set; }

    /// <summary>Модели выбранной марки.</summary>
    [ObservableProperty]
    public partial List<CarModel> Models { get; set; } = new();

    /// <summary>Выбранная модель.</summary>
    [ObservableProperty]
    public partial CarModel? SelectedModel { get; set; }

    public async Task LoadAsync()
    {
        var keep = SelectedMake?.Id;

        _makes = await _catalog.ListMakesAsync(includeModels: true);
        _modelNames = (await _catalog.ListAllModelsAsync(true)).ToLookup(m => m.CarMakeId, m => m.Name);

        // Виды ТС берутся из обслуживаемых видов; выбор, выпавший из списка,
        // возвращается в "все".
        var serviced = (await _catalog.ServicedAsync()).GetValueOrDefault();
        Kinds = new List<string> { AllKinds }
            .Concat(CarCatalogService.KindsOf(serviced).Select(k => k.EnumCaption())).ToList();
        if (!Kinds.Contains(SelectedKind))
        {
            SelectedKind = AllKinds;
        }

        ApplyFilter();
        SelectedMake = Makes.FirstOrDefault(m => m.Id == keep) ?? Makes.FirstOrDefault();
    }

    /// <summary>
    /// Марки под фильтры — страна производителя, вид ТС и строка поиска.
    /// При поиске марка ранжируется по лучшему совпадению её названия
    /// или названий её моделей.
    /// </summary>
    private void ApplyFilter()
    {
        var search = Search?.Trim();

        Makes = _makes
            .Where(m => SelectedCountry == AllCountries || m.Country == SelectedCountry)
            .Where(m => SelectedKind == AllKinds || m.Kind.EnumCaption() == SelectedKind)
            .Select(m => (make: m, sort: string.IsNullOrEmpty(search) ? 0
                : _modelNames[m.Id].Select(model => NameMatcher.Score(model, search))
                    .Append(NameMatcher.Score(m.Name, search))
                    .Min()))
            .Where(x => string.IsNullOrEmpty(search) || x.sort is not null)
            .OrderBy(x => x.sort)
            .ThenBy(x => x.make.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.make)
            .ToList();

        if (!string.IsNullOrEmpty(search) || SelectedMake is null || !Makes.Contains(SelectedMake))
        {
            SelectedMake = Makes.FirstOrDefault();
        }
    }

    /// <summary>
    /// Отметка последнего запроса моделей: ответ устаревшего запроса, пришедший
    /// позже, отбрасывается, чтобы список не остался от марки, с которой уже
    /// переключились.
    /// </summary>
    private readonly Latest _models = new();

    private async void LoadModels(CarMake? make)
    {
        var number = _models.Next();
        var list = make is null ? new List<CarModel>() : await _catalog.ListModelsAsync(make.Id);
        if (!_models.Is(number))
        {
            return;
        }

        Models = list;

        // При поиске выделяется модель, лучше всего совпавшая со строкой поиска.
        var search = Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            var found = NameMatcher.Suggest(Models.Select(m => m.Name), search, 1).FirstOrDefault();
            if (found is not null)
            {
                SelectedModel = Models.FirstOrDefault(m => m.Name == found);
            }
        }
    }

    [RelayCommand]
    private async Task AddMake()
    {
        if (EditDialog.Open(MakeEditor("Новая марка")))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task EditMake()
    {
        if (SelectedMake is not { } make)
        {
            Dialogs.Warning("Выберите марку.");
            return;
        }

        if (EditDialog.Open(MakeEditor(make.Name, make)))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteMake()
    {
        if (SelectedMake is not { } make)
        {
            Dialogs.Warning("Выберите марку.");
            return;
        }

        if (!Dialogs.Confirm("Удалить марку «" + make.Name + "» вместе со списком её моделей? Её можно будет вернуть из корзины."))
        {
            return;
        }

        await _catalog.DeleteMakeAsync(make.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private void AddModel()
    {
        if (SelectedMake is not { } make)
        {
            Dialogs.Warning("Сначала выберите марку.");
            return;
        }

        if (EditDialog.Open(new NameEditorViewModel(
            "Новая модель " + make.Name,
            "Модель",
            null,
            e => _catalog.SaveModelAsync(0, make.Id, e.Name))))
        {
            LoadModels(make);
        }
    }

    [RelayCommand]
    private void EditModel()
    {
        if (SelectedMake is not { } make || SelectedModel is not { } model)
        {
            Dialogs.Warning("Выберите модель.");
            return;
        }

        if (EditDialog.Open(new NameEditorViewModel(
            make.Name + " " + model.Name,
            "Модель",
            model.Name,
            e => _catalog.SaveModelAsync(model.Id, make.Id, e.Name))))
        {
            LoadModels(make);
        }
    }

    [RelayCommand]
    private async Task DeleteModel()
    {
        if (SelectedMake is not { } make || SelectedModel is not { } model)
        {
            Dialogs.Warning("Выберите модель.");
            return;
        }

        if (!Dialogs.Confirm($"Удалить модель «{make.Name} {model.Name}»?"))
        {
            return;
        }

        await _catalog.DeleteModelAsync(model.Id);
        LoadModels(make);
    }

    private NameEditorViewModel MakeEditor(string title, CarMake? make = null) => new(
        title,
        "Марка",
        make?.Name,
        e => _catalog.SaveMakeAsync(make?.Id ?? 0, e.Name, e.Choice))
    {
        ChoiceCaption = "Страна (для фильтра)",
        Choices = CarCatalogService.Countries,
        Choice = make?.Country ?? (SelectedCountry == AllCountries ? "Другие" : SelectedCountry),
    };

    partial void OnSelectedKindChanged(string value) => ApplyFilter();

    partial void OnSelectedCountryChanged(string value) => ApplyFilter();

    partial void OnSearchChanged(string? value) => ApplyFilter();

    partial void OnSelectedMakeChanged(CarMake? value) => LoadModels(value);
}
