namespace VelvoRix.Services.Stock;

/// <summary>Черновик исполнения ведомости, пока она не проведена.</summary>
public sealed record InventoryDraft
{
    public int InventoryId { get; init; }
    public DateTime SavedAt { get; init; } = DateTime.UtcNow;
    /// <summary>«Исполнение» ведомости: товар → введённое пользователем значение строки.</summary>
    public Dictionary<int, string> Actual { get; init; } = [];
}
