using System.Linq;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;

namespace VelvoRix.App.ViewModels;

/// <summary>Наряд, открытый вкладкой главного окна.</summary>
public sealed class OrderPage
{
    public OrderPage(WorkOrderEditorViewModel order)
    {
        Order = order;
    }

    public WorkOrderEditorViewModel Order { get; }

    public Action? Back { get; set; }

    public Action? Close { get; set; }
}

public sealed record OrderHeadNotice(string Text, string Tip);

/// <summary>
/// Открытие наряда. Вкладка наряда живёт в главном окне (MainWindow). Во время модального диалога
/// (сдача смены, печать) пользоваться главным окном нельзя — наряд открывается обычным окном.
/// </summary>
public static class OrderPages
{
    /// <summary>
    /// This is null when no main window is visible, and callers then fall back to a separate
    /// window.
    /// </summary>
    private static MainViewModel? Main => (System.Windows.Application.Current?.Windows
        .OfType<VelvoRix.App.Views.MainWindow>().FirstOrDefault(w => w.IsVisible))?.DataContext as MainViewModel;

    public static bool AnyOpen => Main?.HasOpenOrders ?? false;

    /// <summary>Наряд по номеру: уже открытую вкладку переключают, иначе наряд загружается заново.</summary>
    public static async Task OpenAsync(OrderServices services, int? id, Client? client = null,
        Car? car = null, int? carId = null)
    {
        // Only a saved order with an id can match an open tab. A new order always loads a fresh
        // editor.
        if (id is { } orderId && !System.Windows.Interop.ComponentDispatcher.IsThreadModal
            && Main?.ShowOrder(orderId) == true) return;
        Show(await WorkOrderEditorViewModel.CreateAsync(services, id, client, car, carId));
    }

    public static void Show(WorkOrderEditorViewModel editor)
    {
        // This opens a separate window during a modal dialog or when there is no visible main
        // window.
        if (!System.Windows.Interop.ComponentDispatcher.IsThreadModal && Main is { } main) { main.OpenOrder(editor, true); return; }
        DocumentWindow.Open(editor);
    }
}
