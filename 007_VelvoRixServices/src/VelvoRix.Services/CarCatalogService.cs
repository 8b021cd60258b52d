using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>С какой техникой работает сервис — выбор владельца.</summary>
public enum ServiceVehicles
{
    CarsOnly,
    CarsAndHeavy,
    HeavyOnly,
}

/// <summary>
/// Каталог марок и моделей: списки для редакторов, правка механиком, приведение
/// введённой марки и модели к написанию каталога (новые — в каталог) и разбор
/// машины из текста. Первое наполнение — встроенный car-catalog.json
/// (<see cref="DefaultDataSeeder"/>).
/// </summary>
public sealed class CarCatalogService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings, IClock clock)
{
    /// <summary>Страны производителей для фильтра и выбора: из встроенного каталога и «Другие».</summary>
    public static IReadOnlyList<string> Countries { get; } =
        DefaultDataSeeder.LoadCatalog().Makes.Select(m => m.Country).Append("Другие").Distinct().ToList();

    /// <summary>Виды техники, которые видны при выборе владельца.</summary>
    public static IReadOnlyList<VehicleKind> KindsOf(ServiceVehicles serviced) => serviced switch
    {
        ServiceVehicles.CarsAndHeavy => [VehicleKind.Car, VehicleKind.Truck, VehicleKind.Special],
        ServiceVehicles.HeavyOnly => [VehicleKind.Truck, VehicleKind.Special],
        _ => [VehicleKind.Car],
    };

    /// <summary>С какой техникой работает сервис; null — владельца ещё не спрашивали.</summary>
    public async Task<ServiceVehicles?> ServicedAsync() =>
        Enum.TryParse<ServiceVehicles>(await settings.GetAsync(SettingKeys.ServiceVehicles), out var serviced)
            ? serviced
            : null;

    public Task SetServicedAsync(ServiceVehicles serviced) =>
        settings.SetAsync(SettingKeys.ServiceVehicles, serviced.ToString());

    /// <summary>Марки по алфавиту; <paramref name="kind"/> — только этого вида техники.</summary>
    public async Task<List<CarMake>> ListMakesAsync(VehicleKind? kind = null, bool includeModels = false)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        IQueryable<CarMake> query = db.CarMakes.AsNoTracking();
        if (kind is { } k)
            query = query.Where(m => m.Kind == k);
        if (includeModels)
            query = query.Include(m => m.Models);
        return (await query.ToListAsync()).OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Модели одной марки по алфавиту.</summary>
    public async Task<List<CarModel>> ListModelsAsync(int makeId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var models = await db.CarModels.AsNoTracking().Where(m => m.CarMakeId == makeId).ToListAsync();
        return models.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Модели всех марок — для поиска по каталогу; <paramref name="includeMake"/> — с маркой.</summary>
    public async Task<List<CarModel>> ListAllModelsAsync(bool includeMake = false)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        IQueryable<CarModel> query = db.CarModels.AsNoTracking();
        if (includeMake)
            query = query.Include(m => m.CarMake);
        return await query.ToListAsync();
    }

    public async Task<CarMake> SaveMakeAsync(int id, string name, string? country)
    {
        var clean = Required(name, "Укажите марку.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var makes = await db.CarMakes.ToListAsync();
        if (makes.Any(m => m.Id != id && Same(m.Name, clean)))
            throw new ServiceException($"Марка «{clean}» уже есть в каталоге.");

        var make = id == 0
            ? db.CarMakes.Add(new CarMake()).Entity
            : makes.FirstOrDefault(m => m.Id == id) ?? throw new ServiceException("Марка не найдена.");
        make.Name = clean;
        make.Country = string.IsNullOrWhiteSpace(country) ? null : country.Trim();
        await db.SaveChangesAsync();
        return make;
    }

    public async Task<CarModel> SaveModelAsync(int id, int makeId, string name)
    {
        var clean = Required(name, "Укажите модель.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var models = await db.CarModels.Where(m => m.CarMakeId == makeId).ToListAsync();
        if (models.Any(m => m.Id != id && Same(m.Name, clean)))
            throw new ServiceException($"Модель «{clean}» у этой марки уже есть.");

        var model = id == 0
            ? db.CarModels.Add(new CarModel { CarMakeId = makeId }).Entity
            : models.FirstOrDefault(m => m.Id == id) ?? throw new ServiceException("Модель не найдена.");
        model.Name = clean;
        await db.SaveChangesAsync();
        return model;
    }

    /// <summary>Марку — в корзину вместе с её моделями. Машины с этой маркой не меняются.</summary>
    public async Task DeleteMakeAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var make = await db.CarMakes.Include(m => m.Models).FirstOrDefaultAsync(m => m.Id == id)
                   ?? throw new ServiceException("Марка не найдена.");
        db.CarModels.RemoveRange(make.Models);
        db.CarMakes.Remove(make);
        await db.SaveChangesAsync();
    }

    public async Task DeleteModelAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var model = await db.CarModels.FindAsync(id) ?? throw new ServiceException("Модель не найдена.");
        db.CarModels.Remove(model);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Марка и модель в написании каталога; чего в каталоге нет — добавляется, так что
    /// введённое один раз дальше предлагается в списке.
    /// </summary>
    public async Task<(CarMake Make, CarModel? Model)> EnsureAsync(string make, string? model)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var found = (await db.CarMakes.ToListAsync()).FirstOrDefault(m => Same(m.Name, make))
                    ?? db.CarMakes.Add(new CarMake { Name = make.Trim() }).Entity;

        CarModel? foundModel = null;
        if (!string.IsNullOrWhiteSpace(model))
        {
            List<CarModel> models = found.Id == 0 ? [] : await db.CarModels.Where(m => m.CarMakeId == found.Id).ToListAsync();
            foundModel = models.FirstOrDefault(m => Same(m.Name, model));
            if (foundModel == null)
                found.Models.Add(foundModel = new CarModel { Name = model.Trim() });
        }

        await db.SaveChangesAsync();
        return (found, foundModel);
    }

    /// <summary>Машина из текста («Тойота Камри 2019, белая, М777РУ») по маркам и моделям каталога.</summary>
    public async Task<CarGuess> GuessAsync(string? text)
    {
        var makes = await ListMakesAsync(includeModels: true);
        var catalog = makes.Select(m => new CatalogMake(m.Name, m.Models.Select(x => x.Name).ToList())).ToList();
        return CarTextParser.Parse(text, catalog, clock.Now.Year);
    }

    private static bool Same(string a, string b) => SearchNormalizer.Key(a) == SearchNormalizer.Key(b);

    private static string Required(string? name, string message) =>
        string.IsNullOrWhiteSpace(name) ? throw new ServiceException(message) : name.Trim();
}
