using VelvoRix.App.ViewModels;
using VelvoRix.App.Views;
using VelvoRix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.Infrastructure;

/// <summary>Выполняет действие; если для него нужен допуск, спрашивает PIN и повторяет действие, а при отказе отменяет операцию.</summary>
internal static class Permit
{
    /// <summary>
    /// The action runs at most twice. If it needs a grant again after the PIN is accepted, that
    /// exception goes to the caller. Closing the prompt surfaces as OperationCanceledException.
    /// </summary>
    public static async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (PermissionRequiredException needed)
        {
            if (!await AskAsync(needed)) throw new OperationCanceledException();
            await action();
        }
    }

    /// <summary>Спрашивает PIN, пока его не примут или пока окно не закроют.</summary>
    public static async Task<bool> AskAsync(PermissionRequiredException needed)
    {
        var grants = App.Services.GetRequiredService<GrantService>();
        var caption = needed.Message;
        for (;;)
        {
            var pin = new PinPromptViewModel("", "Нужен допуск", caption);
            if (!EditDialog.Open(pin)) return false;
            try
            {
                // Only a ServiceException keeps the loop going. Its message is put above the
                // original request in the next prompt. Any other exception leaves the loop.
                await grants.ConfirmAsync(needed.Grant, pin.Pin);
                return true;
            }
            catch (ServiceException error) { caption = error.Message + "\n\n" + needed.Message; }
        }
    }
}
