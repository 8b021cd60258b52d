/*
 * Hosts the PIN entry dialog: it forwards the typed password to the view model, loads the view
 * model once shown, and reacts to its close and rejection events.
 */
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

/// <summary>Окно входа: ввод PIN-кода.</summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        AppTheme.Prepare(this);
        base.DataContext = _viewModel = viewModel;
        SourceInitialized += (_, _) => AppTheme.HideCaptionTitle(this);
        // Setting DialogResult closes the dialog with that result.
        viewModel.CloseRequested += result => DialogResult = result;
        viewModel.PinRejected += () =>
        {
            // A rejected PIN clears the box and refocuses it for another attempt.
            PinBox.Clear();
            PinBox.Focus();
        };
        Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync();
            PinBox.Focus();
        };
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so it is copied on each change.
    /// </summary>
    private void OnPinChanged(object sender, RoutedEventArgs e) => _viewModel.Pin = PinBox.Password;
}
