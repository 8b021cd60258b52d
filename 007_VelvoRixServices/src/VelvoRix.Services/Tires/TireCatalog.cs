/*
 * Loads a tire catalog from a JSON resource embedded in the assembly the first time brand data is
 * read, then answers lookups from that cached list. Model lookup goes through brand lookup first.
 * Both trim the input, match it without regard to case under the current culture, and return the
 * first hit or null.
 */
using System.Reflection;
using System.Text.Json;

namespace VelvoRix.Services.Tires;

/// <summary>The built-in tire catalog, read on first use — brands, models and seasons.</summary>
public static class TireCatalog
{
    private const string Resource = "VelvoRix.Services.Resources.tire-catalog.json";

    /// <summary>
    /// Lazy holds off running Load until Brands is first read, and with its default thread-safety
    /// mode, threads reading it for the first time at once share one load.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TireCatalogBrand>> All = new(Load);

    public static IReadOnlyList<TireCatalogBrand> Brands => All.Value;

    public static TireCatalogBrand? Brand(string name)
        => string.IsNullOrWhiteSpace(name) ? null
            : Brands.FirstOrDefault(b => Same(b.Name, name.Trim()));

    public static TireCatalogModel? Model(string brand, string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        var b = Brand(brand);
        return b?.Models.FirstOrDefault(m => Same(m.Name, model.Trim()));
    }

    /// <summary>English brand names with their Russian spellings.</summary>
    internal static IEnumerable<KeyValuePair<string, string[]>> Aliases
        => Brands.Where(b => b.Russian.Count > 0).Select(b => new KeyValuePair<string, string[]>(b.Name, b.Russian.ToArray()));

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);

    private static IReadOnlyList<TireCatalogBrand> Load()
    {
        using var stream = typeof(TireCatalog).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException("Built-in tire catalog is missing.");
        // Property names match case-insensitively, so JSON keys bind to the record parameters
        // whatever their casing.
        var file = JsonSerializer.Deserialize<CatalogFile>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Built-in tire catalog is empty.");
        return file.Brands.Select(b => new TireCatalogBrand(
            b.Name,
            b.Ru ?? Array.Empty<string>(),
            b.Models.Select(m =>
            {
                // Season codes s, w and a map to summer, winter and all-season, and any other
                // code, or none, leaves the model's season null.
                var season = m.Season switch
                {
                    "s" => TireCatalogSeason.Summer,
                    "w" => TireCatalogSeason.Winter,
                    "a" => TireCatalogSeason.AllSeason,
                    _ => (TireCatalogSeason?)null,
                };
                return new TireCatalogModel(m.Name, season);
            }).ToList())).ToList();
    }

    private sealed record FileModel(string Name, string Season);
    private sealed record FileBrand(string Name, string[] Ru, FileModel[] Models);
    private sealed record CatalogFile(FileBrand[] Brands);
}
