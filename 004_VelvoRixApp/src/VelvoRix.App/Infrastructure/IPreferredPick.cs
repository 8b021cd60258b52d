namespace VelvoRix.App.Infrastructure;

/// <summary>Строка подсказки <see cref="PickerBox"/>, которую список выделяет первой, когда открывается.</summary>
public interface IPreferredPick
{
    /// <summary>
    /// Read when the list opens. The row returning true is the one selected first.
    /// </summary>
    bool IsPreferred { get; }
}
