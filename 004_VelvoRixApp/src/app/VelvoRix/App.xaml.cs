using System.Windows;

namespace VelvoRix.App;

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
public partial class App : Application
{
    public App()
        {
        }
}
