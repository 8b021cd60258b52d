namespace VelvoRix.App.Infrastructure;

/// <summary>Выбор темы в настройках: светлая, тёмная или как в Windows.</summary>
public enum ThemeChoice
{
    Light,
    Dark,
    System,
}
