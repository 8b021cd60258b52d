using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Fleet;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// Автомобили.
///
/// Владельца состояние машины НЕ хранит: кто владелец — решает
/// <see cref="CarOwnership"/> (журнал). Передача машины в другие руки — без наряда:
/// новое владение, старое закрывается сегодняшним днём. Ни VIN,
/// ни машина, ни история — ничего не переписывается.
/// </summary>
public sealed class CarService
{
    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly CarCatalogService catalog;
    private readonly FleetRules fleet;
    private readonly IClock clock;

    public CarService(
        IDbContextFactory<AppDbContext> dbFactory,
        CarCatalogService catalog,
        FleetRules fleet,
        IClock clock)
    {
        this.dbFactory = dbFactory;
        this.catalog = catalog;
        this.fleet = fleet;
        this.clock = clock;
    }

    public async Task<Car> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The returned car is not tracked; changing it saves nothing.
        var car = await db.Cars.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id);
        return car ?? throw new ServiceException("Автомобиль не найден.");
    }

    /// <summary>
    /// Владельцы: текущий с пустым «По» и цепочка прежних.
    /// </summary>
    public async Task<List<OwnershipItem>> GetOwnersAsync(int carId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Ordering by Id after From keeps same-day ownerships in the order they were added.
        var rows = await db.CarOwnerships
            .AsNoTracking()
            .IgnoreQueryFilters() // владельцы в архиве тоже надо показать, на них ссылается машина
            .Where(o => o.CarId == carId)
            .OrderBy(o => o.From)
            .ThenBy(o => o.Id)
            .Select(o => new OwnershipItem(o.Client.Name, o.From, o.To))
            .ToListAsync();
        return rows;
    }

    /// <summary>
    /// Добавить новую или изменить существующую. Смена владельца — отдельным
    /// <see cref="TransferAsync"/>.
    /// </summary>
    public async Task<Car> SaveAsync(CarData data, int ownerClientId, bool toPark = false)
    {
        // Validation runs before any context is opened, so bad input never reaches the database.
        var normalized = Normalize(data);

        await using var db = await dbFactory.CreateDbContextAsync();

        if (!await db.Clients.AnyAsync(c => c.Id == ownerClientId))
            throw new ServiceException("Клиент не найден.");

        // Fleet rules apply only when adding a car; edits skip them.
        if (data.Id == 0)
            await fleet.DemandNewCarAsync(db, ownerClientId, toPark);

        await CheckDuplicatesAsync(db, data.Id, ownerClientId, normalized);

        var (make, model) = await catalog.EnsureAsync(normalized.Make, normalized.Model);

        var car = data.Id == 0
            ? db.Cars.Add(new Car()).Entity
            : await db.Cars.FindAsync(data.Id) ?? throw new ServiceException("Автомобиль не найден.");

        db.ExpectVersion(car, data.Version);

        // The catalog's spelling replaces the typed make and model; model may be null.
        Apply(car, normalized with { Make = make.Name, Model = model?.Name });

        // The first ownership links through the Car navigation because the new car has no Id until
        // SaveChangesAsync.
        if (data.Id == 0)
            db.CarOwnerships.Add(new CarOwnership { Car = car, ClientId = ownerClientId, From = clock.Now.Date });

        await db.SaveChangesAsync();
        return car;
    }

    /// <summary>
    /// Машина перешла другому владельцу — без наряда.
    ///
    /// Всё открытое владение закрывается сегодняшним днём,
    /// VIN/госномер/история машины не трогаются, новое владение начинается с того же дня.
    /// </summary>
    public async Task TransferAsync(int carId, int newClientId, bool toPark = false)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        if (!await db.Cars.AnyAsync(c => c.Id == carId)) throw new ServiceException("Автомобиль не найден.");
        if (!await db.Clients.AnyAsync(c => c.Id == newClientId)) throw new ServiceException("Клиент не найден.");

        await fleet.DemandNewCarAsync(db, newClientId, toPark);

        // Every open ownership is closed, not just one. The closing date equals the new From, so
        // there is no gap or overlap between owners.
        var open = await db.CarOwnerships.Where(o => o.CarId == carId && o.To == null).ToListAsync();
        // The check comes before closing, so a refused transfer changes nothing.
        if (open.Any(o => o.ClientId == newClientId))
            throw new ServiceException("Этот клиент уже владелец автомобиля.");

        var today = clock.Now.Date;
        foreach (var o in open) o.To = today;
        db.CarOwnerships.Add(new CarOwnership { CarId = carId, ClientId = newClientId, From = today });

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Передать машину новому владельцу и обновить её данные.
    /// </summary>
    public async Task<Car> TransferAndUpdateAsync(int carId, int newClientId, CarData typed, bool toPark = false)
    {
        // Пусто в поле — поле не трогается.
        var current = await GetAsync(carId);
        // Year keeps the current value only when null. Strings keep it when empty or whitespace.
        var merged = new CarData(
            carId,
            Pick(typed.Make, current.Make)!,
            Pick(typed.Model, current.Model),
            typed.Year ?? current.Year,
            Pick(typed.PlateNumber, current.PlateNumber),
            Pick(typed.Vin, current.Vin),
            Pick(typed.Color, current.Color),
            Pick(typed.Engine, current.Engine),
            Pick(typed.Comment, current.Comment));
        // Duplicates are checked before the transfer, so a conflicting plate or VIN fails before
        // ownership changes. The car keeps its id, so a match always raises a plain
        // ServiceException.
        var normalized = Normalize(merged);
        await using (var db = await dbFactory.CreateDbContextAsync())
            await CheckDuplicatesAsync(db, carId, newClientId, normalized);

        // The transfer is saved by its own SaveChanges. SaveAsync then sees merged.Id as nonzero,
        // so it adds no ownership and skips the fleet demand.
        await TransferAsync(carId, newClientId, toPark);
        // Владельца НЕ перезаписываем: машина уже у нужного клиента.
        return await SaveAsync(merged, newClientId);
    }

    /// <summary>Не пусто/пробелы — введённое; иначе текущее.</summary>
    private static string? Pick(string? typed, string? current)
        => string.IsNullOrWhiteSpace(typed) ? current : typed;

    /// <summary>
    /// Удалить машину. Если она есть в незакрытых нарядах — отказ с перечнем этих нарядов.
    /// </summary>
    public async Task DeleteAsync(int carId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var car = await db.Cars.FindAsync(carId) ?? throw new ServiceException("Автомобиль не найден.");

        var open = await db.WorkOrders.Where(o => o.CarId == carId && o.Status != WorkOrderStatus.Closed)
            .Select(o => o.Id).ToListAsync();
        // Ids are listed as "№ 12, № 15".
        if (open.Count > 0)
            throw new ServiceException($"Автомобиль {car.Title} — в нарядах в работе: " +
                                       $"{string.Join(", ", open.Select(n => $"№ {n}"))}. " +
                                       "Сначала проведите или удалите их.");

        db.Cars.Remove(car);
        await db.SaveChangesAsync();
    }

    /// <summary>Марка обязательна; год — не бредовый; текст — без пробелов по краям.</summary>
    private CarData Normalize(CarData data)
    {
        var make = string.IsNullOrWhiteSpace(data.Make)
            ? throw new ServiceException("Укажите марку автомобиля.")
            : data.Make.Trim();

        // If the clock is in year N, allowed years are 1900 to N+1. A null year is not checked.
        if (data.Year is { } y && (y < 1900 || y > clock.Now.Year + 1))
            throw new ServiceException($"Год выпуска — от 1900 до {clock.Now.Year + 1}.");

        return data with
        {
            Make = make,
            Model = Clean(data.Model),
            PlateNumber = SearchNormalizer.Plate(data.PlateNumber),
            Vin = SearchNormalizer.Vin(data.Vin),
            Color = Clean(data.Color),
            Engine = Clean(data.Engine),
            Comment = Clean(data.Comment)
        };
    }

    /// <summary>
    /// Госномер и VIN не должны совпадать с другой машиной: у чужой машины —
    /// отдельное исключение с именем владельца.
    /// </summary>
    private static async Task CheckDuplicatesAsync(AppDbContext db, int carId, int ownerClientId, CarData data)
    {
        var plateKey = SearchNormalizer.Key(data.PlateNumber);
        var vinKey = SearchNormalizer.Key(data.Vin);

        // With no plate and no VIN there is nothing to compare. The query also skips empty keys,
        // so blank values never match each other.
        if (plateKey.Length == 0 && vinKey.Length == 0) return;

        // Совпадение по нормализованному ключу: «А123БВ» и «а123бв» — один госномер.
        var existing = await db.Cars
            .Where(c => c.Id != carId && ((vinKey != "" && c.VinKey == vinKey) || (plateKey != "" && c.PlateKey == plateKey)))
            .Select(c => new
            {
                Car = c,
                Owner = c.Ownerships
                    .Where(o => o.To == null)
                    .Select(o => new { o.ClientId, o.Client.Name })
                    .FirstOrDefault()
            })
            .FirstOrDefaultAsync();

        if (existing == null) return;

        // If both VIN and plate match, the message names the VIN.
        var how = existing.Car.VinKey == vinKey && vinKey != "" ? "с таким VIN" : "с таким госномером";

        // Only a new car that matches a car currently owned by a different client raises
        // CarBelongsToAnotherClientException. Every other match raises a plain ServiceException:
        // the match has no open owner, belongs to the same client, or the car being saved already
        // exists.
        if (existing.Owner == null || existing.Owner.ClientId == ownerClientId || carId != 0)
            throw new ServiceException(existing.Owner == null
                ? $"Автомобиль {how} уже есть в базе ({existing.Car.Title})."
                : $"Автомобиль {how} уже есть у клиента «{existing.Owner.Name}» ({existing.Car.Title}).");

        // Новая машина, а совпавшая принадлежит другому клиенту.
        throw new CarBelongsToAnotherClientException(existing.Car.Id, existing.Car.Title, existing.Owner.Name);
    }

    internal static void Apply(Car car, CarData data)
    {
        car.Make = data.Make;
        car.Model = data.Model;
        car.Year = data.Year;
        car.PlateNumber = data.PlateNumber;
        car.Vin = data.Vin;
        car.Color = data.Color;
        car.Engine = data.Engine;
        car.Comment = data.Comment;

        // Empty keys are stored as null, so cars without a plate or VIN never collide in the
        // duplicate check.
        car.PlateKey = NullIfEmpty(SearchNormalizer.Key(car.PlateNumber));
        car.VinKey = NullIfEmpty(SearchNormalizer.Key(car.Vin));
        car.SearchText = SearchNormalizer.Combine(car.Make, car.Model, car.PlateNumber, car.Vin,
            SearchNormalizer.Transliterate(car.Make), SearchNormalizer.Transliterate(car.Model));
    }

    private static string? NullIfEmpty(string key) => key.Length == 0 ? null : key;

    /// <summary>
    /// Whitespace-only input becomes null rather than an empty string.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
