/*
 * Lets a DataGridRow take its background from a bound brush: a brush becomes the row's local
 * Background, and null removes the local value so the grid's styles and triggers apply again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>
    /// Фон строки DataGrid по привязанной кисти; без кисти фон возвращается к стилю сетки.
    /// </summary>
    public static class RowTint
    {
        public static readonly DependencyProperty BrushProperty = DependencyProperty.RegisterAttached(
            "Brush", typeof(Brush), typeof(RowTint), new PropertyMetadata(null, OnBrushChanged));

        public static Brush? GetBrush(DependencyObject element) => (Brush?)element.GetValue(BrushProperty);
        public static void SetBrush(DependencyObject element, Brush? value) => element.SetValue(BrushProperty, value);

        private static void OnBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On anything other than a DataGridRow the property has no effect.
            if (d is not DataGridRow row) { return; }
            // Clearing differs from assigning null, which would keep a local value that overrides
            // the style and leaves the row transparent.
            if (e.NewValue is Brush brush) { row.Background = brush; }
            else { row.ClearValue(Control.BackgroundProperty); }
        }
    }
}
