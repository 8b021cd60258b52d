namespace VelvoRix.Services.Errors;

/// <summary>Сведения о программе, которые нужны для отчёта, но не берутся из исключения.</summary>
/// <param name="Version">Версия программы.</param>
/// <param name="Install">Идентификатор установки.</param>
/// <param name="Channel">Канал обновлений: <c>main</c>, <c>test</c> или пусто.</param>
/// <param name="Database">Где хранятся данные: <c>sqlite</c> или <c>postgres</c>.</param>
public sealed record ErrorContext(string Version, string Install, string? Channel, string Database);
