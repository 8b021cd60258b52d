/*
 * Draws a placeholder text and an optional icon over a TextBox through two attached properties.
 * Setting either property on a TextBox hooks that box's TextChanged, Loaded and Unloaded events
 * once, guarded by a private flag. It then puts an adorner in the box's adorner layer and keeps it
 * in another private attached property. TextChanged only asks the adorner to redraw, and OnRender
 * draws the icon always but the hint only while the box is empty. Unloaded removes the adorner,
 * and the next Loaded attaches a new one.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Подсказка и иконка слева внутри поля: подсказка видна только в пустом поле,
/// длинная обрезается многоточием. Отрисовка - adorner над полем.
/// </summary>
public static class FieldHint
{
    /// <summary>
    /// Changes to this property or Icon both run OnChanged. On anything other than a TextBox they
    /// do nothing.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(FieldHint),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(FieldHint),
            new PropertyMetadata(null, OnChanged));

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);
    public static string? GetIcon(DependencyObject element) => (string?)element.GetValue(IconProperty);
    public static void SetIcon(DependencyObject element, string? value) => element.SetValue(IconProperty, value);

    /// <summary>
    /// Holds the adorner currently in the layer, or null. Attach checks it so a box never gets two
    /// adorners.
    /// </summary>
    private static readonly DependencyProperty AdornerProperty =
        DependencyProperty.RegisterAttached("Adorner", typeof(HintAdorner), typeof(FieldHint), new PropertyMetadata(null));

    /// <summary>
    /// Set on the first change, so later changes to Text or Icon do not add the event handlers
    /// again.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(FieldHint), new PropertyMetadata(false));

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        if (!(bool)box.GetValue(HookedProperty))
        {
            box.SetValue(HookedProperty, true);
            box.TextChanged += (_, _) => Refresh(box);
            box.Loaded += (_, _) => Attach(box);
            box.Unloaded += (_, _) =>
            {
                if (box.GetValue(AdornerProperty) is HintAdorner old &&
                    old.Parent is System.Windows.Documents.AdornerLayer layer)
                    layer.Remove(old);
                box.SetValue(AdornerProperty, null);
            };
        }
        // Before the box is loaded it has no adorner layer yet, so attaching waits for the Loaded
        // handler.
        if (box.IsLoaded) Attach(box);
        Refresh(box);
    }

    private static void Attach(TextBox box)
    {
        if (box.GetValue(AdornerProperty) is not null) return;
        var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(box);
        // Null when no adorner layer sits above the box. Nothing is drawn then, and the next
        // Loaded tries again.
        if (layer is null) return;
        var adorner = new HintAdorner(box);
        layer.Add(adorner);
        box.SetValue(AdornerProperty, adorner);
    }

    /// <summary>
    /// Without an adorner this does nothing.
    /// </summary>
    private static void Refresh(TextBox box) =>
        (box.GetValue(AdornerProperty) as HintAdorner)?.InvalidateVisual();

    private sealed class HintAdorner : System.Windows.Documents.Adorner
    {
        private readonly TextBox box;

        public HintAdorner(TextBox box) : base(box)
        {
            this.box = box;
            // Clicks pass through the drawing to the text box underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = box.RenderSize;
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var hintBrush = box.TryFindResource("FaintTextBrush") as Brush ?? Brushes.Gray;

            // Иконка слева внутри поля
            var icon = FieldHint.GetIcon(box);
            if (!string.IsNullOrEmpty(icon))
            {
                var iconText = new FormattedText(icon, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 14,
                    box.TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray, dpi);
                // The icon sits 15 units from the left and is centered vertically. For example, a
                // box 32 high and an icon 19 high put it at y 6.5.
                drawingContext.DrawText(iconText,
                    new System.Windows.Point(15, (size.Height - iconText.Height) / 2));
            }

            // The icon was already drawn above, so typing hides only the hint.
            if (box.Text.Length > 0) return;
            var text = FieldHint.GetText(box);
            if (string.IsNullOrEmpty(text)) return;

            // Подсказка - одной строкой, с многоточием, если не помещается
            var left = box.Padding.Left + box.BorderThickness.Left + 2;
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(box.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                box.FontSize, hintBrush, dpi)
            {
                MaxTextWidth = Math.Max(10, size.Width - left - 10),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            drawingContext.DrawText(formatted,
                new System.Windows.Point(left, (size.Height - formatted.Height) / 2));
        }
    }
}
