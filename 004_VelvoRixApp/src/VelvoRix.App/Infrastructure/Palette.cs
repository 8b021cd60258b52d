using System.Windows;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Кисти из ресурсов темы для кода, которому они нужны вне разметки.
/// </summary>
public static class Palette
{
    /// <summary>Кисть ресурса темы; если ресурса нет - серая.</summary>
    public static Brush Brush(string key) =>
        Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
}
