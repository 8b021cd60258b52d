/*
 * Each Run cancels the pending token and starts a new delayed call, so only the call whose delay
 * finishes without being cancelled invokes its action.
 */
namespace VelvoRix.App.Infrastructure;

/// <summary>Откладывает действие, пока пользователь печатает: выполняется только последний вызов после паузы.</summary>
public sealed class Debouncer(TimeSpan delay)
{
    private CancellationTokenSource? _pending;

    public void Run(Func<Task> action)
    {
        Cancel();
        // The local copy keeps this run's token even after a later Run or Cancel clears the field.
        var pending = _pending = new CancellationTokenSource();
        _ = RunAfterDelayAsync(action, pending.Token);
    }

    public void Cancel()
    {
        _pending?.Cancel();
        _pending = null;
    }

    private async Task RunAfterDelayAsync(Func<Task> action, CancellationToken token)
    {
        try { await Task.Delay(delay, token); }
        catch (TaskCanceledException) { return; }
        await action();
    }
}
