/*
 * A WPF control that shows itself only while it has a non-blank number and the current phone link
 * reports a paired phone, and re-checks that when the number changes or the link raises Changed
 * during the control's loaded lifetime; a click hands the trimmed number, contact name and owning
 * window to the link's Call.
 */
using System.Windows;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.Views;

/// <summary>Calls the phone of a contact through the paired phone — shown only while one is paired and the number is known.</summary>
public partial class PhoneCallButton : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Each change of Number re-runs Refresh, so visibility follows the bound value.
    /// </summary>
    public static readonly DependencyProperty NumberProperty =
        DependencyProperty.Register(nameof(Number), typeof(string), typeof(PhoneCallButton),
            new PropertyMetadata(null, (d, _) => ((PhoneCallButton)d).Refresh()));

    public static readonly DependencyProperty ContactNameProperty =
        DependencyProperty.Register(nameof(ContactName), typeof(string), typeof(PhoneCallButton));

    public PhoneCallButton()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the link's event from holding
        // the control once it leaves the visual tree.
        Loaded += (_, _) =>
        {
            if (PhoneLinkUi.Current is { } link) link.Changed += OnPhoneChanged;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (PhoneLinkUi.Current is { } link) link.Changed -= OnPhoneChanged;
        };
    }

    public string? Number { get => (string?)GetValue(NumberProperty); set => SetValue(NumberProperty, value); }

    public string? ContactName { get => (string?)GetValue(ContactNameProperty); set => SetValue(ContactNameProperty, value); }

    private void OnPhoneChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// A missing link counts as unpaired, since the null-propagated Paired is compared with true;
    /// for example, number "555" with no current link stays collapsed.
    /// </summary>
    private void Refresh() =>
        Visibility = string.IsNullOrWhiteSpace(Number) || PhoneLinkUi.Current?.Status.Paired != true
            ? Visibility.Collapsed
            : Visibility.Visible;

    private void OnCall(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(Number))
            PhoneLinkUi.Current?.Call(Number.Trim(), ContactName, Window.GetWindow(this));
    }
}
