using System.Windows;
using System.Windows.Controls;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.Views;

/// <summary>
/// The help key — a small "?" next to a form title. The card shows the topic from
/// <see cref="HelpTopics"/>: its title, its hints, and a way to the full text in the help window.
/// </summary>
public partial class HelpButton : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Buttons without a Topic show the start topic.
    /// </summary>
    public static readonly DependencyProperty TopicProperty = DependencyProperty.Register(nameof(Topic), typeof(string),
        typeof(HelpButton), new PropertyMetadata(HelpTopics.Start.Id));

    public HelpButton()
    {
        InitializeComponent();
        // Close time feeds the 300 ms reopen guard in OnToggle.
        Tip.Closed += (_, _) => _closedAt = Environment.TickCount64;
    }

    /// <summary>Id of the help topic the button shows.</summary>
    public string Topic
    {
        get => (string)GetValue(TopicProperty);
        set => SetValue(TopicProperty, value);
    }

    private long _closedAt;

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        // A click on the page outside closes the card (StaysOpen=false) and the same click lands on
        // this "?" — without this pause it would close and open again in one beat.
        if (!Tip.IsOpen && Environment.TickCount64 - _closedAt < 300) return;
        // Content is reloaded on every toggle, so a changed Topic shows on the next open.
        var topic = HelpTopics.ById(Topic);
        TipTitle.Text = topic.Title;
        TipHints.ItemsSource = topic.Hints;
        // The in-form tour only runs on the main window.
        TourButton.Visibility = Window.GetWindow(this) is MainWindow ? Visibility.Visible : Visibility.Collapsed;
        // One click opens a closed card and closes an open one.
        Tip.IsOpen = !Tip.IsOpen;
    }

    private void OnMore(object sender, RoutedEventArgs e)
    {
        Tip.IsOpen = false;
        HelpWindow.Open(Topic);
    }

    private void OnTour(object sender, RoutedEventArgs e)
    {
        Tip.IsOpen = false;
        AppTour.Request();
    }

    private void OnSupport(object sender, RoutedEventArgs e)
    {
        Tip.IsOpen = false;
        SupportWindow.Open();
    }
}
