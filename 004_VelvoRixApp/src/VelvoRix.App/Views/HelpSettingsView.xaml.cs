using System.Windows;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.Views;

/// <summary>
/// The help pages of the «Справка» section — the same topics that open in the help window.
/// </summary>
public partial class HelpSettingsView
{
    public HelpSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Always opens on the start topic, not a form's own topic as HelpButton does.
    /// </summary>
    private void OnOpenHelp(object sender, RoutedEventArgs e) => HelpWindow.Open(HelpTopics.Start.Id);
    private void OnTour(object sender, RoutedEventArgs e) => AppTour.Request();
    private void OnSupport(object sender, RoutedEventArgs e) => SupportWindow.Open();
}
