using System.Windows;
using System.Windows.Controls;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

/// <summary>The order as a tab of the main window: «Назад» and «Закрыть» run what <see cref="MainViewModel.OpenOrder"/> set on the page.</summary>
public partial class OrderTab : UserControl
{
    public OrderTab() => InitializeComponent();

    private OrderPage? Page => DataContext as OrderPage;

    /// <summary>
    /// If there is no page, or no action set on it, the click does nothing.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) => Page?.Back?.Invoke();

    private void OnClose(object sender, RoutedEventArgs e) => Page?.Close?.Invoke();
}
