/*
 * Serves the client screens: search, card reads, phone-duplicate checks, saving and deleting. Each
 * method opens its own short-lived context from the factory, so calls share no state. An ownership
 * row counts as current only when To is null and its car is not deleted, and every query here uses
 * that same filter. SaveAsync rebuilds SearchText from the client's fields, and both search and
 * phone lookup match against it with LIKE.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>Клиенты и их отношения к автомобилям.</summary>
public sealed class ClientService(IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>Единый строковый поиск: цифры → телефон, цифры+буквы с дефисом → госномер, остальное → ФИО.</summary>
    public Task<List<ClientListItem>> SearchAsync(string text) =>
        TypedSearch.FirstFoundAsync(text, SearchTypedAsync);

    /// <summary>
    /// With an empty key it returns the most recently changed clients. Otherwise it returns clients
    /// matched by their own SearchText or by a current car's SearchText, sorted by name.
    /// </summary>
    private async Task<List<ClientListItem>> SearchTypedAsync(string text)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var key = SearchNormalizer.QueryKey(text);
        var query = db.Clients.AsNoTracking();
        // Машина, по которой нашёлся клиент
        var foundCars = new Dictionary<int, int>();
        // An empty key skips all filtering, so the query keeps every client.
        if (key.Length > 0)
        {
            // Клиенты — по телефону и ФИО/ИНН, машины — по марке/модели/госномеру.
            var names = await TypedSearch.CarNamesAsync(db);
            var keys = TypedSearch.Keys(text, names);
            // byClient and byCar stay unexecuted queries, so the Contains calls below become
            // subqueries of a single SQL statement.
            var byClient = db.Clients.WhereLikeAny(c => c.SearchText, keys).Select(c => c.Id);
            var byCar = db.CarOwnerships.Where(o => o.To == null && !o.Car.IsDeleted).WhereLikeAny(o => o.Car.SearchText, keys)
                .Select(o => o.ClientId);
            query = query.Where(c => byClient.Contains(c.Id) || byCar.Contains(c.Id));
            // В выборку попал клиент именно этой машины — берём её из того же результата
            var matches = await db.CarOwnerships.Where(o => o.To == null && !o.Car.IsDeleted)
                .WhereLikeAny(o => o.Car.SearchText, keys)
                .Select(o => new { o.ClientId, o.CarId })
                .ToListAsync();
            // Only clients with exactly one distinct matched car get an entry. For example,
            // matches (7,12), (7,15), (9,20) give just 9→20, and client 7 then shows its first
            // car.
            foundCars = matches.GroupBy(o => o.ClientId).Where(g => g.Select(o => o.CarId).Distinct().Count() == 1)
                .ToDictionary(g => g.Key, g => g.First().CarId);
        }

        // The limit is applied in recency order before the name sort below. With a key, the 300
        // most recently changed matches are taken first and then ordered by name.
        var rows = await query.OrderByDescending(c => c.UpdatedAt ?? c.CreatedAt).Take(SearchLimit).ToListAsync();
        var ids = rows.Select(c => c.Id).ToList();
        // Одним запросом — машины всех найденных клиентов; порядок тот же, что в карточке клиента
        var carsByClient = (await db.CarOwnerships.AsNoTracking()
                .Where(o => o.To == null && ids.Contains(o.ClientId) && !o.Car.IsDeleted)
                .OrderBy(o => o.From).ThenBy(o => o.Id)
                .Select(o => new { o.ClientId, o.CarId, o.Car.Make, o.Car.Model, o.Car.PlateNumber })
                .ToListAsync())
            .ToLookup(c => c.ClientId);
        var items = rows.Select(c =>
        {
            var cars = carsByClient[c.Id].ToList();
            int? found = foundCars.TryGetValue(c.Id, out var foundId) ? foundId : null;
            // Машина, по которой нашёлся клиент — иначе просто первая
            var car = cars.FirstOrDefault(o => o.CarId == found) ?? cars.FirstOrDefault();
            // The summary joins each car's non-blank make, model and plate with spaces, and the
            // cars with "; ", for example "Make Model Plate; Make".
            return new ClientListItem(
                c,
                string.Join("; ", cars.Select(o => string.Join(" ", new[] { o.Make, o.Model, o.PlateNumber }.Where(s => !string.IsNullOrWhiteSpace(s))))))
            {
                FoundCarId = found,
                CarName = car is null ? null : string.Join(" ", new[] { car.Make, car.Model }.Where(s => !string.IsNullOrWhiteSpace(s))),
                CarPlate = car?.PlateNumber,
                MoreCars = Math.Max(0, cars.Count - 1),
            };
        });
        // Without a key the recency order is kept. With one, names are sorted case-insensitively
        // in the current culture.
        return key.Length == 0 ? items.ToList() : [.. items.OrderBy(r => r.Client.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public async Task<Client> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // A missing id raises ServiceException instead of returning null.
        return await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id)
            ?? throw new ServiceException("Клиент не найден.");
    }

    /// <summary>Текущие машины клиента с датой, с которой он ими владеет.</summary>
    public async Task<List<OwnedCar>> GetOwnedCarsAsync(int clientId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Uses the same filter and order as search and GetCarsAsync, so the card lists cars in the
        // same order as the search row.
        var owned = await db.CarOwnerships.AsNoTracking()
            .Where(o => o.ClientId == clientId && o.To == null && !o.Car.IsDeleted)
            .OrderBy(o => o.From).ThenBy(o => o.Id)
            .Select(o => new { o.Car, o.From })
            .ToListAsync();
        return owned.Select(o => new OwnedCar(o.Car, o.From)).ToList();
    }

    public async Task<List<Car>> GetCarsAsync(int clientId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.CarOwnerships.AsNoTracking()
            .Where(o => o.ClientId == clientId && o.To == null && !o.Car.IsDeleted)
            .OrderBy(o => o.From).ThenBy(o => o.Id)
            .Select(o => o.Car)
            .ToListAsync();
    }

    /// <summary>Кого из переданных клиенту телефонов уже вводили другому клиенту.</summary>
    public async Task<List<string>> FindSamePhoneAsync(int exceptId, params string[] phones) =>
        (await FindByPhoneAsync(exceptId, phones)).Select(c => c.Name).Distinct().ToList();

    /// <summary>Найти других клиентов по телефонам; телефоны проверяются по одному.</summary>
    public async Task<List<Client>> FindByPhoneAsync(int exceptId, params string[] phones)
    {
        // Only keys of at least 6 characters are searched, after duplicates are removed. If none
        // remain, it returns an empty list without opening a context.
        var keys = phones.Select(SearchNormalizer.QueryKey).Where(k => k.Length >= 6).Distinct().ToList();
        if (keys.Count == 0) return [];
        await using var db = await dbFactory.CreateDbContextAsync();
        var found = new List<Client>();
        foreach (var key in keys)
        {
            // Runs one substring LIKE query per key. SearchText holds both phones, so either
            // number can match.
            found.AddRange(await db.Clients.AsNoTracking()
                .Where(c => c.Id != exceptId && EF.Functions.Like(c.SearchText, $"%{key}%"))
                .ToListAsync());
        }
        // Телефонов несколько, и по каждому можно попасть в одного и того же клиента
        return found.DistinctBy(c => c.Id).OrderByDescending(c => c.UpdatedAt ?? c.CreatedAt).ToList();
    }

    public async Task<Client> SaveAsync(ClientData data)
    {
        // All validation runs before a context is opened, so invalid input never touches the
        // database.
        if (string.IsNullOrWhiteSpace(data.Name))
            throw new ServiceException(data.Type == ClientType.Company ? "Укажите название организации." : "Укажите ФИО клиента.");
        var name = data.Name.Trim();
        var inn = Clean(data.Inn);
        // Clean turns a blank INN into null, so the INN is optional and only a non-blank value is
        // validated.
        if (inn is not null && !RequisitesValidator.IsValidInn(inn))
            throw new ServiceException("ИНН неверный: 10 цифр для организации или 12 для ИП и частного лица.");
        // For a non-company client, any entered KPP is discarded and stored as null.
        var kpp = data.Type == ClientType.Company ? Clean(data.Kpp) : null; // КПП есть только у организаций
        // For example, the 8-digit value "77010100" is rejected.
        if (kpp is not null && (kpp.Length != 9 || !kpp.All(char.IsAsciiDigit)))
            throw new ServiceException("КПП должен состоять из 9 цифр.");

        await using var db = await dbFactory.CreateDbContextAsync();
        // Id 0 adds a new tracked entity. Any other Id loads the existing row through FindAsync,
        // or throws if it is absent.
        var client = data.Id == 0
            ? db.Clients.Add(new()).Entity
            : await db.Clients.FindAsync(data.Id) ?? throw new ServiceException("Клиент не найден.");
        // The version check is made before any field is overwritten.
        db.ExpectVersion(client, data.Version);
        client.Type = data.Type;
        client.Name = name;
        client.Phone = PhoneFormatter.Format(data.Phone);
        client.Phone2 = PhoneFormatter.Format(data.Phone2);
        client.Email = Clean(data.Email);
        client.Inn = inn;
        client.Kpp = kpp;
        client.Address = Clean(data.Address);
        client.Comment = Clean(data.Comment);
        // ClosingDocs is overwritten only when the caller supplies it.
        if (data.ClosingDocs is { } docs) client.ClosingDocs = docs;
        // SearchText must be rebuilt after the fields are assigned, because it is derived from
        // them.
        client.SearchText = SearchTextOf(client);
        await db.SaveChangesAsync();
        // The returned entity carries the key EF assigned on insert when the client is new.
        return client;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var client = await db.Clients.FindAsync(id) ?? throw new ServiceException("Клиент не найден.");
        // Машин и нарядов в работе у удаляемого клиента быть не должно
        var cars = await db.CarOwnerships.CountAsync(o => o.ClientId == id && o.To == null && !o.Car.IsDeleted);
        if (cars > 0) throw new ServiceException($"У клиента «{client.Name}» есть автомобили ({cars}). Сначала передайте их другому владельцу или удалите.");
        // Any status other than Closed blocks deletion, and the message lists the blocking
        // numbers, for example "№ 5, № 8".
        var orders = await db.WorkOrders.Where(o => o.ClientId == id && o.Status != WorkOrderStatus.Closed).Select(o => o.Id).ToListAsync();
        if (orders.Count > 0)
            throw new ServiceException($"У клиента «{client.Name}» есть наряды в работе: {string.Join(", ", orders.Select(n => $"№ {n}"))}. " +
                                       "Сначала проведите или удалите их.");
        db.Clients.Remove(client);
        await db.SaveChangesAsync();
    }

    private const int SearchLimit = 300;

    /// <summary>
    /// Address and Comment are left out, so neither is searchable.
    /// </summary>
    internal static string SearchTextOf(Client client) =>
        SearchNormalizer.Combine(client.Name, client.Phone, client.Phone2, client.Email, client.Inn);

    /// <summary>
    /// A blank value becomes null and anything else is trimmed, so "  " is stored as null.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
