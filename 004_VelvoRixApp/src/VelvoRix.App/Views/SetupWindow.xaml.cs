/*
 * Hosts the setup view model: fits itself inside the work area, closes with the result the view
 * model requests, and loads its data once shown.
 */
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

public partial class SetupWindow : Window
{
    private readonly SetupViewModel _viewModel;

    public SetupWindow(SetupViewModel viewModel)
    {
        InitializeComponent();
        AppTheme.Prepare(this);
        DataContext = _viewModel = viewModel;
        SourceInitialized += (_, _) => AppTheme.HideCaptionTitle(this);

        var work = SystemParameters.WorkArea;
        Width = Math.Min(Width, work.Width - 16);
        Height = Math.Min(Height, work.Height - 16);
        // Setting DialogResult closes a window opened with ShowDialog, returning that result.
        viewModel.CloseRequested += result => DialogResult = result;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    /// <summary>
    /// Password boxes can't be data-bound, so both PIN values are copied into the view model on
    /// every change.
    /// </summary>
    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Pin = PinBox.Password;
        _viewModel.PinRepeat = PinRepeatBox.Password;
    }
}
