using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VelvoRix.App.Views;

public partial class ClientsPage : UserControl
{
    public ClientsPage()
    {
        InitializeComponent();
        // Поиск должен ловить ввод сразу после открытия; иначе первый символ
        // уходит в предыдущий фокус.
        Loaded += (_, _) => SearchBox.Focus();
        // Вкладка остаётся в визуальном дереве, а Loaded не приходит при возврате.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool shown && shown)
            {
                // Откладываем, чтобы фокус не остался на прежнем элементе.
                Dispatcher.BeginInvoke(() => SearchBox.Focus(), DispatcherPriority.Input);
            }
        };
    }
}
