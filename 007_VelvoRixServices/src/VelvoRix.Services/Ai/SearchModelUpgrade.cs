namespace VelvoRix.Services.Ai;

/// <summary>Докачка новой модели поиска.</summary>
public enum SearchModelUpgrade
{
    None,
    Running,
    Failed,
}
