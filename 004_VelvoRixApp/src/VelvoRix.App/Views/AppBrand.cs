namespace VelvoRix.App.Views;

/// <summary>Название программы в заголовках окон.</summary>
public static class AppBrand
{
    /// <summary>
    /// A const is copied into callers at compile time, so rebuild them after a change.
    /// </summary>
    public const string Name = "АвтоПост";
}
