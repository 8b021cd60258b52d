using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Services.Tires;

/// <summary>Модель шин в каталоге: название и сезон, если он известен.</summary>
public sealed record TireCatalogModel(string Name, TireCatalogSeason? Season);

/// <summary>Бренд с русскими написаниями и моделями.</summary>
public sealed record TireCatalogBrand(string Name, IReadOnlyList<string> Russian, IReadOnlyList<TireCatalogModel> Models);
