/*
 * Animates a switch-style ToggleButton: setting the attached IsOn to true hooks the button's
 * Loaded, Checked, Unchecked and Indeterminate events to Place. Place moves the template part
 * "Knob" by Travel and fades "TrackOn" in or out, snapping on load and sliding on toggles.
 */
namespace VelvoRix.App.Infrastructure;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>Ручка выключателя ездит на 18 единиц: её TranslateTransform и прозрачность подложки TrackOn анимируются при переключении.</summary>
public static class SwitchMotion
{
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.RegisterAttached("IsOn", typeof(bool), typeof(SwitchMotion), new PropertyMetadata(false, OnChanged));
    /// <summary>
    /// Checked places the knob at X = 18, unchecked at 0.
    /// </summary>
    const double Travel = 18;

    public static bool GetIsOn(DependencyObject element) => (bool)element.GetValue(IsOnProperty);
    public static void SetIsOn(DependencyObject element, bool value) => element.SetValue(IsOnProperty, value);

    static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to true hooks events.
        if (d is not ToggleButton toggle || e.NewValue is not true) return;
        toggle.Loaded += (_, _) => Place(toggle, animate: false);
        toggle.Checked += (_, _) => Place(toggle, animate: true);
        toggle.Unchecked += (_, _) => Place(toggle, animate: true);
        toggle.Indeterminate += (_, _) => Place(toggle, animate: true);
    }

    static void Place(ToggleButton toggle, bool animate)
    {
        // Builds the template if needed so FindName can return the parts.
        toggle.ApplyTemplate();
        if (toggle.Template?.FindName("Knob", toggle) is not FrameworkElement knob
            || toggle.Template.FindName("TrackOn", toggle) is not UIElement tint) return;
        // A frozen or non-translate transform, such as one shared from a style, cannot be
        // animated, so it is replaced with a fresh one.
        if (knob.RenderTransform is not TranslateTransform transform || transform.IsFrozen) knob.RenderTransform = transform = new TranslateTransform();
        // Indeterminate counts as off: knob at 0, tint hidden.
        var x = toggle.IsChecked == true ? Travel : 0d;
        var opacity = toggle.IsChecked == true ? 1 : 0;
        if (!animate || !Motion.On || !toggle.IsVisible)
        {
            // Active animations are cleared first, since they would otherwise override the values
            // set below.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            tint.BeginAnimation(UIElement.OpacityProperty, null);
            transform.X = x;
            tint.Opacity = opacity;
            return;
        }
        // Animations have no From, so they start at the current value, even midway through an
        // earlier slide.
        transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, Motion.SpringDuration) { EasingFunction = Motion.Spring });
        tint.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, Motion.Ms(200)));
    }
}
