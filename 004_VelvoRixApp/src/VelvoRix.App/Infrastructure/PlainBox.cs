/*
 * An attached flag that, once set to true on a TextBox, hides the template part named
 * "DeleteButton" right away if the box is already loaded, and again on every later Loaded event.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Прячет кнопку очистки («DeleteButton») из шаблона текстового поля, если шаблон её содержит; без неё поле остаётся как есть.
/// </summary>
public static class PlainBox
{
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.RegisterAttached(
            "IsOn",
            typeof(bool),
            typeof(PlainBox),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsOn(DependencyObject box) => (bool)box.GetValue(IsOnProperty);
    public static void SetIsOn(DependencyObject box, bool value) => box.SetValue(IsOnProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        if (e.NewValue is not bool { } on || !on) return;
        // Each switch to true adds another Loaded handler, and none is removed. Setting the flag
        // back to false does not show the button again.
        box.Loaded += (_, _) => Hide(box);
        if (box.IsLoaded) Hide(box);
    }

    private static void Hide(TextBox box)
    {
        // FindName searches only the applied template. With no template or no such part, it
        // returns null and nothing changes.
        var btn = box.Template?.FindName("DeleteButton", box) as UIElement;
        if (btn != null) btn.Visibility = Visibility.Collapsed;
    }
}
