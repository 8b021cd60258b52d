using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Подсказка в поиске работ: работа прайса или новое имя (<see cref="Work"/> = null),
/// найденная по словам или подсказанная умным поиском (<see cref="IsSmart"/>).
/// </summary>
public sealed record WorkPick(Work? Work, bool IsSmart, string? NewName = null) : IPreferredPick
{
    /// <summary>Строку список выделяет первой.</summary>
    public bool IsPreferred { get; init; }
}
