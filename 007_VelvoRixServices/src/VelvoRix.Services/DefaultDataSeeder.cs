/*
 * Seeds default reference data into the database: units, a car catalog, cash accounts, expense
 * categories, maintenance items and client phrases. Each step has its own settings key holding the
 * last applied seed version and returns early once that version is reached. Otherwise it opens its
 * own context, turns off auditing, allows writes in read-only mode, loads existing rows, adds only
 * what is missing, saves, and only then stores the new version. A failed save therefore leaves the
 * version unchanged, and the step runs again on the next call.
 */
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Maintenance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services;

/// <summary>Fills the database with default reference data, once per seed version.</summary>
public sealed class DefaultDataSeeder
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SettingsService _settings;
    private readonly ILogger<DefaultDataSeeder> _logger;
    /// <summary>
    /// Each of these keys holds the seed version applied for one kind of data; StoredVersionAsync
    /// reads a missing or non-numeric value as 0, which makes that step run.
    /// </summary>
    private const string UnitsKey = "Seed.UnitsVersion";
    private const string CatalogKey = "Seed.CarCatalogVersion";
    private const string CashKey = "Seed.CashAccountsVersion";
    private const string ExpensesKey = "Seed.ExpenseCategoriesVersion";
    /// <summary>
    /// Raising this makes SeedUnitsAsync run again on databases whose stored units version is
    /// lower.
    /// </summary>
    private const int UnitsVersion = 1;
    private const string CatalogResource = "VelvoRix.Services.Resources.car-catalog.json";
    private const string MaintenanceKey = "Seed.MaintenanceVersion";
    private const string ClientPhrasesKey = "Seed.ClientPhrasesVersion";

    public DefaultDataSeeder(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings, ILogger<DefaultDataSeeder> logger)
    {
        _dbFactory = dbFactory;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Steps run one after another; an exception stops the later steps, while the earlier ones keep
    /// their stored versions.
    /// </summary>
    public async Task SeedAsync()
    {
        await SeedUnitsAsync();
        await SeedCarCatalogAsync();
        await SeedCashAccountsAsync();
        await SeedExpenseCategoriesAsync();
        await SeedMaintenanceAsync();
        await SeedClientPhrasesAsync();
    }

    /// <summary>
    /// Version 0 gets every default phrase; a stored version of 1 or 2 takes the upgrade branch
    /// instead. Both paths end by storing 3.
    /// </summary>
    private async Task SeedClientPhrasesAsync()
    {
        int version = await StoredVersionAsync(ClientPhrasesKey);

        // The target version 3 is fixed here and written again after saving.
        if (version >= 3) return;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            db.AuditEnabled = false;
            db.AllowedWhenReadOnly = true;

            // IgnoreQueryFilters makes rows hidden by global query filters count as existing, so
            // they are neither re-added nor skipped by the upgrades below.
            var existing = await db.ClientPhrases.IgnoreQueryFilters().ToListAsync();

            if (version < 1)
            {
                // Order is incremented before the existence check, so each new phrase gets its
                // 1-based position in DefaultPhrases even when earlier phrases are skipped.
                int order = 0;
                foreach (var phrase in SmartSearchService.DefaultPhrases)
                {
                    order++;
                    if (existing.Any(p => p.Words == phrase.Words))
                        continue;
                    db.ClientPhrases.Add(new ClientPhrase
                    {
                        Words = phrase.Words, Meaning = phrase.Meaning, SortOrder = order,
                    });
                }
            }
            else
            {
                // Only rows still holding the old meaning are changed, so a phrase whose meaning
                // the user has edited is left alone.
                foreach (var (words, was, meaning) in SmartSearchService.ChangedPhrases)
                {
                    var clientPhrase = existing.FirstOrDefault(p =>
                        p.Words == words && p.Meaning == was);

                    if (clientPhrase != null)
                        clientPhrase.Meaning = meaning;
                }

                // Both words and meaning are replaced, and only when both the words and the old
                // meaning still match.
                foreach (var (words, was, newWords, newMeaning) in SmartSearchService.NamedPhrases)
                {
                    var clientPhrase = existing.FirstOrDefault(p =>
                        p.Words == words && p.Meaning == was);

                    if (clientPhrase != null)
                    {
                        clientPhrase.Words = newWords;
                        clientPhrase.Meaning = newMeaning;
                    }
                }

                // A phrase is added only if its words are absent and both the anchor row and the
                // default phrase exist; otherwise nothing is added, not even at the end.
                foreach (var (words, before) in SmartSearchService.InsertedPhrases)
                {
                    if (existing.Any(p => p.Words == words))
                        continue;

                    var beforeClient = existing.FirstOrDefault(p => p.Words == before);
                    var phrase = SmartSearchService.DefaultPhrases.FirstOrDefault(p => p.Words == words);

                    // Перед нужным словом, а не когда-то.
                    if (beforeClient != null && phrase != null)
                    {
                        // Rows at or after the anchor move down by one and the new phrase takes
                        // the anchor's old slot. Example: anchor at 5 with rows 5, 6, 7 gives rows
                        // 6, 7, 8 and the new phrase at 5.
                        int at = beforeClient.SortOrder;
                        foreach (var p in existing.Where(p => p.SortOrder >= at)) p.SortOrder++;
                        db.ClientPhrases.Add(new ClientPhrase
                        {
                            Words = phrase.Words, Meaning = phrase.Meaning, SortOrder = at,
                        });
                    }
                }

                // Added phrases go after the highest SortOrder, which already includes the shifts
                // above; with max 12 the first added phrase gets 13, and an empty table starts at
                // 1.
                int order = existing.Count == 0 ? 1 : existing.Max(p => p.SortOrder) + 1;
                foreach (var words in SmartSearchService.AddedPhrases)
                {
                    if (existing.Any(p => p.Words == words)) continue;
                    var phrase = SmartSearchService.DefaultPhrases.FirstOrDefault(p => p.Words == words);
                    if (phrase != null)
                        db.ClientPhrases.Add(new ClientPhrase
                        {
                            Words = phrase.Words, Meaning = phrase.Meaning, SortOrder = order++,
                        });
                }
            }

            // All phrase changes from this pass are saved together before the version is stored.
            await db.SaveChangesAsync();
            await _settings.SetAsync(ClientPhrasesKey, "3");
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Missing defaults are matched by name, case-insensitively in the current culture. SortOrder
    /// is the 1-based position in MaintenanceService.Defaults, and null keywords become an empty
    /// string.
    /// </summary>
    private async Task SeedMaintenanceAsync()
    {
        if (await StoredVersionAsync(MaintenanceKey) >= 1) return;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            db.AuditEnabled = false;
            db.AllowedWhenReadOnly = true;
            var existing = await db.MaintenanceItems.IgnoreQueryFilters()
                .Select(i => i.Name).ToListAsync();

            int order = 0;
            foreach (var item in MaintenanceService.Defaults)
            {
                order++;
                if (existing.Contains(item.Name, StringComparer.CurrentCultureIgnoreCase)) continue;
                db.MaintenanceItems.Add(new MaintenanceItem
                {
                    Name = item.Name,
                    IntervalKm = item.IntervalKm,
                    IntervalMonths = item.IntervalMonths,
                    Keywords = item.Keywords ?? "",
                    IsActive = item.IsActive,
                    SortOrder = order,
                });
            }
            await db.SaveChangesAsync();
            await _settings.SetAsync(MaintenanceKey, "1");
        }
        finally { await db.DisposeAsync(); }
    }

    // ─── Places cash may live ──────────────────────────────────────────

    private static readonly (string Name, CashAccountType Type)[] DefaultCashAccounts =
    [
        ("Наличные", CashAccountType.Cash),
        ("Терминал", CashAccountType.Card),
        ("Расчётный счёт", CashAccountType.Bank),
        ("Перевод на карту", CashAccountType.Transfer),
    ];

    /// <summary>
    /// Adds each default account whose name is absent, case-insensitively; existing accounts are
    /// not changed, even if their type differs.
    /// </summary>
    private async Task SeedCashAccountsAsync()
    {
        if (await StoredVersionAsync(CashKey) >= 1) return;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            db.AuditEnabled = false;
            db.AllowedWhenReadOnly = true;

            var existing = await db.CashAccounts.IgnoreQueryFilters().Select(c => c.Name).ToListAsync();
            foreach (var (name, type) in DefaultCashAccounts)
            {
                if (existing.Contains(name, StringComparer.CurrentCultureIgnoreCase)) continue;
                db.CashAccounts.Add(new CashAccount { Name = name, Type = type });
            }

            await db.SaveChangesAsync();
            await _settings.SetAsync(CashKey, "1");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    // ─── Expense categories ────────────────────────────────────────────

    private static readonly string[] DefaultExpenseCategories =
    [
        "Аренда", "Коммунальные услуги", "Расходные материалы", "Инструмент и оборудование",
        "Хозяйственные нужды", "Реклама", "Связь и интернет", "Налоги и сборы", "Прочее",
    ];

    /// <summary>
    /// Adds missing category names from the list above; matching ignores case in the current
    /// culture.
    /// </summary>
    private async Task SeedExpenseCategoriesAsync()
    {
        if (await StoredVersionAsync(ExpensesKey) >= 1) return;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            db.AuditEnabled = false;
            db.AllowedWhenReadOnly = true;
            var existing = await db.ExpenseCategories.IgnoreQueryFilters().Select(c => c.Name).ToListAsync();

            foreach (var name in DefaultExpenseCategories)
            {
                if (existing.Contains(name, StringComparer.CurrentCultureIgnoreCase)) continue;
                db.ExpenseCategories.Add(new ExpenseCategory { Name = name });
            }

            await db.SaveChangesAsync();
            await _settings.SetAsync(ExpensesKey, "1");
        }
        finally { await db.DisposeAsync(); }
    }
    private static readonly (string Name, bool IsFractional)[] DefaultUnits =
    [
        ("шт", false),
        ("компл", false),
        ("л", true),
        ("кг", true),
        ("м", true),
    ];

    private async Task SeedUnitsAsync()
    {
        // Compared with UnitsVersion, so raising that constant causes only the missing units to be
        // added.
        if (await StoredVersionAsync(UnitsKey) >= UnitsVersion) return;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            db.AuditEnabled = false;
            db.AllowedWhenReadOnly = true;
            var existing = await db.Units.IgnoreQueryFilters().Select(u => u.Name).ToListAsync();

            foreach (var (name, fractional) in DefaultUnits)
            {
                if (existing.Contains(name, StringComparer.CurrentCultureIgnoreCase)) continue;
                db.Units.Add(new Unit { Name = name, IsFractional = fractional });
            }

            await db.SaveChangesAsync();
            await _settings.SetAsync(UnitsKey, UnitsVersion.ToString());
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    // ─── The catalog of cars ───────────────────────────────────────────

    private async Task SeedCarCatalogAsync()
    {
        // The catalog is loaded before the version check because the target version comes from the
        // file itself, so a missing or empty resource throws on every call.
        var catalog = LoadCatalog();
        if (await StoredVersionAsync(CatalogKey) >= catalog.Version) return;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            db.AuditEnabled = false;
            db.AllowedWhenReadOnly = true;

            var makes = await db.CarMakes.IgnoreQueryFilters().Include(m => m.Models).ToListAsync();
            int added = 0;

            foreach (var source in catalog.Makes)
            {
                // Makes are matched by name with Same, a case-insensitive comparison in the
                // current culture.
                var make = makes.FirstOrDefault(m => Same(m.Name, source.Name));
                // A soft-deleted make is skipped entirely: it is not recreated and gets no new
                // models.
                if (make is { IsDeleted: true })
                    continue;

                if (make == null)
                {
                    make = new CarMake
                    {
                        Name = source.Name,
                        Country = source.Country,
                        Kind = source.VehicleKind,
                    };
                    db.CarMakes.Add(make);
                    // The new make also goes into the local list, so a later catalog entry with
                    // the same name finds it instead of creating a duplicate.
                    makes.Add(make);
                }
                else if (make.Kind == VehicleKind.Car && source.VehicleKind != VehicleKind.Car)
                {
                    make.Kind = source.VehicleKind;
                }

                foreach (var modelName in source.Models)
                {
                    // Models are matched case-insensitively within their make, against the models
                    // loaded by Include and those added earlier in this loop.
                    if (make.Models.Any(m => Same(m.Name, modelName)))
                        continue;

                    make.Models.Add(new CarModel { Name = modelName });
                    // Only new models are counted for the log line; new makes are not.
                    added++;
                }
            }

            await db.SaveChangesAsync();
            await _settings.SetAsync(CatalogKey, catalog.Version.ToString());
            _logger.LogInformation("Car catalog v{Version}: {Added} models added", catalog.Version, added);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads the embedded JSON with case-insensitive property names. It throws
    /// InvalidOperationException when the resource is missing or the JSON deserializes to null;
    /// malformed JSON throws from the deserializer.
    /// </summary>
    public static CarCatalogFile LoadCatalog()
    {
        using var stream = typeof(DefaultDataSeeder).Assembly.GetManifestResourceStream(CatalogResource)
                           ?? throw new InvalidOperationException("Built-in car catalog is missing.");
        return JsonSerializer.Deserialize<CarCatalogFile>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? throw new InvalidOperationException("Built-in car catalog is empty.");
    }

    /// <summary>
    /// A missing or non-numeric setting gives 0, which makes every seed step run.
    /// </summary>
    private async Task<int> StoredVersionAsync(string key)
    {
        return int.TryParse(await _settings.GetAsync(key), out var version) ? version : 0;
    }

    /// <summary>
    /// The current culture decides case-insensitive matching here, so the result can vary with the
    /// thread's culture.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
}
