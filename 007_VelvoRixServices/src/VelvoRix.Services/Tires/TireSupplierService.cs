using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Tires;

/// <summary>Поставщик, у которого подключён подбор шин и дисков.</summary>
public sealed record TireSupplier(int Id, string Name);

/// <summary>
/// Один найденный товар у поставщика: фирма, модель и лучшая цена. Деконструкция «по месту» —
/// окну не нужно знать, предложение из абсолютных цен или из относительных.
/// </summary>
public sealed record TireFound(TyreOffer Item, SupplierOffer Best, long SalePrice, long? Available)
{
    /// <summary>Сезон и шипы словами для таблицы: «летние», «зимние», «зимние, шипы», «всесезонные».</summary>
    public string Season => TireSupplierService.SeasonText(Item.Season, Item.Studded);
}

/// <summary>
/// Подбор шин и дисков у поставщиков по размеру. Запрос уже готов (<see cref="TyreQuery"/> и
/// <see cref="DiskQuery"/>), и оба подбора зовут один и тот же общий подбор и разбор по таблице.
/// </summary>
public sealed class TireSupplierService
{
    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly SupplierApiService api;
    private readonly FourTochkiClient client;
    private readonly ProductService products;
    private readonly MarkupService markup;
    private readonly AppPaths paths;
    private readonly IClock clock;
    private readonly UserSession session;

    private const string Doing = "подбирать шины и диски у поставщика";

    public TireSupplierService(IDbContextFactory<AppDbContext> dbFactory, SupplierApiService api,
        FourTochkiClient client, ProductService products, MarkupService markup, AppPaths paths,
        IClock clock, UserSession session)
    {
        this.dbFactory = dbFactory;
        this.api = api;
        this.client = client;
        this.products = products;
        this.markup = markup;
        this.paths = paths;
        this.clock = clock;
        this.session = session;
    }

    /// <summary>Поставщики, у которых подключён подбор шин и дисков.</summary>
    public async Task<List<TireSupplier>> SuppliersAsync()
    {
        // Only suppliers with the API kind used for this search are offered; FindAsync checks the
        // same kind again.
        var all = await api.WithApiAsync();
        return all.Where(s => s.ApiKind == SupplierApiKind.FourTochki)
            .Select(s => new TireSupplier(s.Id, s.Name)).ToList();
    }

    /// <summary>
    /// Размер последних принятых на хранение шин или дисков машины. Пусто — машина их на хранение
    /// не сдавала.
    /// </summary>
    public async Task<string?> CarSizeAsync(int carId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The latest acceptance comes first, with Id breaking ties. Records with an empty size are
        // skipped. The result is null when there are none.
        return await db.TireStorages.AsNoTracking()
            .Where(t => t.CarId == carId && t.Size != "")
            .OrderByDescending(t => t.AcceptedAt).ThenByDescending(t => t.Id)
            .Select(t => t.Size).FirstOrDefaultAsync();
    }

    /// <summary>Подбор шин по размеру.</summary>
    public Task<(List<TireFound> Items, string LogFile)> FindTyresAsync(int supplierId, TyreQuery query,
        long quantity, CancellationToken cancel = default)
        => FindAsync(supplierId, quantity, (settings, log) => client.FindTyresAsync(settings, query, log, cancel));

    /// <summary>Подбор дисков по размеру.</summary>
    public Task<(List<TireFound> Items, string LogFile)> FindDisksAsync(int supplierId, DiskQuery query,
        long quantity, CancellationToken cancel = default)
        => FindAsync(supplierId, quantity, (settings, log) => client.FindDisksAsync(settings, query, log, cancel));

    /// <summary>
    /// Общее тело подбора: поставщик с подключённым подбором, запрос — <paramref name="find"/> —
    /// и разбор по таблице. Журнал обмена ведётся и при ошибке.
    /// </summary>
    private async Task<(List<TireFound> Items, string LogFile)> FindAsync(int supplierId, long quantity,
        Func<SupplierApiSettings, SupplierApiLog, Task<List<TyreOffer>>> find)
    {
        session.Demand(Doing);
        session.DemandReception(Doing);
        var (supplier, settings) = await api.SettingsOfAsync(supplierId);
        // Спрашивать интеграцию, которой поставщик не подключён, — вводить в заблуждение: её карта
        // в его кабинете пуста, а сообщение «пустой ответ сервера» ложно.
        if (supplier.ApiKind != SupplierApiKind.FourTochki)
            throw new ServiceException($"«{supplier.Name}» не подбирает шины и диски по размеру.");
        var log = api.LogFor(supplier.Name, settings);
        List<TyreOffer> items;
        // Only ServiceException is caught. The error is logged, the log is saved, and its path is
        // added to the message. Other exceptions pass through as they are.
        try { items = await find(settings, log); }
        catch (ServiceException e)
        {
            // Запись пишется до сообщения — оно содержит путь к ней.
            log.Add("Ошибка", e.Message);
            throw new ServiceException(e.Message + "\n\nЖурнал обмена: " + log.Save(paths.LogsDir));
        }
        var rules = await markup.GetRulesAsync();
        // Results are sorted by the best offer's purchase price, then by brand ignoring case.
        var found = items.Select(i =>
        {
            var best = Best(i.Offers, quantity, clock.Now);
            // Best returns null only for an item with no offers, and such items are dropped.
            if (best is null) return null;
            // The total stock is known only if every offer reports it. One unknown offer makes the
            // whole total null.
            var available = i.Offers.All(o => o.Available is not null)
                ? i.Offers.Sum(o => o.Available!.Value) : (long?)null;
            // The sale price is the marked-up price of the best offer only.
            return new TireFound(i, best, MarkupService.SalePrice(best.Price, rules), available);
        }).OfType<TireFound>().OrderBy(f => f.Best.Price)
            .ThenBy(f => f.Item.Brand, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The result count is logged before saving, so the log is also saved on success.
        log.Add("Итог", $"Найдено: {found.Count}");
        return (found, log.Save(paths.LogsDir));
    }

    /// <summary>
    /// Лучшее предложение покрывающей строки: только те, где хватает на нужное, дешевле всех. Когда
    /// ни одна покрыть не может — всё равно одна, дешевле: она и окажется в заявке (с дефицитом или
    /// под заказ).
    /// </summary>
    public static SupplierOffer? Best(IReadOnlyList<SupplierOffer> offers, long quantity, DateTime today)
    {
        // An offer with unknown stock counts as covering. For example, with 4 needed: A costs 100
        // with 2 in stock, and B costs 120 with stock unknown. B wins, because A cannot cover.
        // Ties go to the earlier arrival, with unknown arrival last. No offers at all gives null.
        var covered = offers.Where(o => o.Available is null || o.Available.Value >= quantity).ToList();
        return (covered.Count > 0 ? covered : offers).OrderBy(o => o.Price)
            .ThenBy(o => o.Arrives(today) ?? DateTime.MaxValue).FirstOrDefault();
    }

    /// <summary>
    /// Сезон и шипы словами, как их видит кладовщик. <paramref name="season"/> приходит на языке
    /// источника — латиницей или по-русски; узнаётся по первой букве, незнакомое остаётся как есть.
    /// Шипы из <paramref name="studded"/> — только у тех, кто их разделяет, и даже при пустом сезоне.
    /// </summary>
    public static string SeasonText(string season, bool? studded)
    {
        var key = (season ?? "").Trim().ToLowerInvariant();
        // Only the first letter counts, Latin or Cyrillic. A null season counts as empty. An
        // unknown value is returned trimmed, in its own case.
        var name = key == "" ? null
            : key.StartsWith('w') || key.StartsWith('з') ? "зимние"
            : key.StartsWith('s') || key.StartsWith('л') ? "летние"
            : key.StartsWith('u') || key.StartsWith('a') || key.StartsWith('в') ? "всесезонные"
            : season.Trim();
        // Spikes are added only when studded is true: «зимние, шипы», or «шипы» alone for an empty
        // season. An empty season without spikes gives an empty string.
        return studded == true ? name is null ? "шипы" : name + ", шипы" : name ?? "";
    }

    /// <summary>
    /// Карточка товара под позицию подбора: берётся связанный с поставщиком товар или товар с тем же
    /// артикулом и брендом; нового заводят в единице «шт». Дальнейшее — оприходование — прежнее,
    /// от этой записи.
    /// </summary>
    public async Task<Product> ProductForAsync(int supplierId, TyreOffer item, bool disk)
    {
        session.DemandReception(Doing);
        // Article and brand are matched by normalised keys. A product linked to this supplier wins
        // over any other product with the same keys.
        var article = SearchNormalizer.Key(item.Code);
        var brand = SearchNormalizer.Key(item.Brand);
        await using var db = await dbFactory.CreateDbContextAsync();
        int? id = await db.SupplierProductLinks.Where(l => l.SupplierId == supplierId
            && l.ArticleKey == article && l.BrandKey == brand).Select(l => (int?)l.ProductId).FirstOrDefaultAsync()
            ?? await db.Products.Where(p => p.ArticleKey == article && p.BrandKey == brand)
                .Select(p => (int?)p.Id).FirstOrDefaultAsync();
        if (id is null)
        {
            // The unit «шт» is used if present, else the first unit found. With no units at all,
            // the request stops.
            var units = await db.Units.AsNoTracking().ToListAsync();
            // «шт» у кого есть: новый товар без единицы заводить нельзя; любая из заведённых
            // лучше, чем обрывать саму заявку там, где позиции не совсем штучные.
            var pieces = units.FirstOrDefault(u => u.Name == "шт") ?? units.FirstOrDefault()
                ?? throw new ServiceException("Нет единиц измерения (Справочники → Единицы).");
            var supplier = await db.Suppliers.AsNoTracking()
                .Where(s => s.Id == supplierId).Select(s => s.Name).FirstOrDefaultAsync();
            // The offer's name is used if given; otherwise brand, model and code are joined with
            // blanks skipped.
            var name = !string.IsNullOrWhiteSpace(item.Name) ? item.Name.Trim()
                : string.Join(" ", new[] { item.Brand, item.Model, item.Code }.Where(s => !string.IsNullOrWhiteSpace(s)));
            id = (await products.SaveAsync(new ProductData(0,
                item.Code, item.Brand, name, pieces.Id, disk ? "Диски" : "Шины", null,
                $"Заведён при подборе {(disk ? "дисков" : "шин")} у поставщика «{supplier}»"))).Id;
        }
        // The product is loaded again through ProductService, whether it was found or just
        // created.
        return await products.GetAsync(id.Value);
    }
}
