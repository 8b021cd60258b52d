namespace VelvoRix.Services;

/// <summary>Постоянные программы, которые видит человек: название — в заголовках журналов и файлов.</summary>
public static class AppSettings
{
    public const string AppName = "АвтоПост";
}
