namespace VelvoRix.Services.Suppliers;

/// <summary>Результат проверки подключения из формы поставщика.</summary>
/// <param name="LogPath">Файл локального журнала диагностики, если он создан.</param>
public sealed record SupplierApiTest(bool Ok, string Message, string? LogPath);
