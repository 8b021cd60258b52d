using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Tires;

/// <summary>Contadores del almacén de gomas: guardados, por vencer, vencidos y plazas.</summary>
public sealed record TireCounters(int Stored, int EndingSoon, int Overdue,
    int FreePlaces, int Places);

/// <summary>Catálogos de combobox: marcas del catálogo más las ya tecleadas, tallas
/// típicas junto a las usadas; los modelos de una marca juntan los del catálogo
/// y los tecleados con esa marca.</summary>
public sealed class TireNames
{
    private readonly IReadOnlyList<(string Brand, string Model)> _typed;

    public TireNames(IReadOnlyList<(string Brand, string Model)> typed,
        IReadOnlyList<string>? sizes = null)
    {
        _typed = typed;
        // Null sizes count as none, so the common sizes are always offered.
        Sizes = TireSizes.Ordered(TireSizes.Common.Concat(sizes ?? Array.Empty<string>()));
        // Catalog names come first, so when a typed brand differs only in case, Distinct keeps the
        // catalog spelling.
        Brands = TireCatalog.Brands.Select(b => b.Name)
            .Concat(_typed.Select(t => t.Brand))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public List<string> Sizes { get; }
    public List<string> Brands { get; }

    public List<string> ModelsOf(string brand)
    {
        // A blank or whitespace-only brand yields an empty list.
        if (string.IsNullOrWhiteSpace(brand)) return new();
        var name = brand.Trim();
        var typedModels = _typed
            .Where(t => t.Model != null
                && string.Equals(t.Brand, name, StringComparison.CurrentCultureIgnoreCase))
            .Select(t => t.Model);
        // Catalog models come before typed ones, so the case-insensitive Distinct keeps the
        // catalog spelling. An unknown brand contributes only typed models, and entries with a
        // null model are skipped.
        return (TireCatalog.Brand(name)?.Models.Select(m => m.Name) ?? Array.Empty<string>())
            .Concat(typedModels)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(NaturalComparer.Instance).ToList();
    }
}

/// <summary>Datos de un almacenaje de juego de gomas sin persistencia (dlg).</summary>
public sealed record TireStorageData(
    int Id, int ClientId, int? CarId, int WheelCount, bool OnRims,
    string TireBrand, string TireModel, string Size, TireSeason Season,
    string Tread, string Defects, bool WithBolts, bool WithCaps, bool WithLocks,
    string Place, string Comment)
{
    public int? Months { get; init; }
    public DateTime? Until { get; init; }
    public long Price { get; init; }
    public int? OrderId { get; init; }
}
