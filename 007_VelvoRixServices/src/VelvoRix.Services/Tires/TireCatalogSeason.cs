namespace VelvoRix.Services.Tires;

/// <summary>Сезон модели во встроенном каталоге шин.</summary>
public enum TireCatalogSeason { Summer, Winter, AllSeason }
