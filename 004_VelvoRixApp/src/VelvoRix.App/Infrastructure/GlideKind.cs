namespace VelvoRix.App.Infrastructure;

/// <summary>Какая подложка скользит за выбранным пунктом: нет, чип меню или «таблетка» переключателя.</summary>
public enum GlideKind
{
    /// <summary>
    /// The default value: no backdrop follows the selected item.
    /// </summary>
    None,
    Chip,
    Pill,
}
