using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace VelvoRix.App.Infrastructure;

/// <summary>Подняться с данного узла наверх — у визуального дерева и у логического разные обходчики.</summary>
public static class TreeWalk
{
    /// <summary>
    /// VisualTreeHelper.GetParent takes only Visual and Visual3D. Other elements, such as content
    /// elements, climb the logical tree.
    /// </summary>
    public static DependencyObject? Parent(DependencyObject element) => element is Visual or Visual3D
        ? VisualTreeHelper.GetParent(element)
        : LogicalTreeHelper.GetParent(element);
}
