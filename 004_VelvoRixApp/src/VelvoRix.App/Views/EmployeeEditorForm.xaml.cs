using System.Windows;
using System.Windows.Controls;
using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Views;

/// <summary>Встроенный редактор сотрудника в правой колонке вкладки.</summary>
public partial class EmployeeEditorForm : UserControl
{
    public EmployeeEditorForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Пароль в WPF не привязывается — оба поля пина переносятся во
    /// вью-модель при каждом изменении любого из них.
    /// </summary>
    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmployeeEditorViewModel editor)
        {
            editor.Pin = PinBox.Password;
            editor.PinRepeat = PinRepeatBox.Password;
        }
    }
}
