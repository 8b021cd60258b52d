/*
 * Base view model for document windows. Derived classes override the heading, size and footer
 * properties and pass their work to RunAsync, which clears Error and Status, runs the action and
 * records either the done message or a service error. Actions are split into Tools and Buttons by
 * IsTool, and Close raises CloseRequested for subscribers.
 */
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public sealed record DocumentAction(string Caption, IAsyncRelayCommand Command,
    bool IsAccent = false,
    IReadOnlyList<DocumentAction>? Menu = null,
    bool IsTool = false,
    string? Badge = null,
    bool IsQuiet = false)
{
    /// <summary>
    /// An empty list counts the same as no menu.
    /// </summary>
    public bool HasMenu => Menu != null && Menu.Count > 0;
}

public abstract partial class DocumentViewModel : ObservableObject
{
    public abstract string Title { get; }

    public virtual string Heading => Title;

    public virtual string? HeadingNote => null;

    public virtual string? HeadingBadge => null;

    public virtual object? HeadingTone => null;

    public virtual object? HeadNotice => null;

    public virtual object? Footer => null;

    public virtual double WindowWidth => 1100;
    public virtual double WindowHeight => 760;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;

    /// <summary>
    /// Tools and Buttons are rebuilt from Actions on every read, so setting Actions must notify
    /// both.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Tools), nameof(Buttons))]
    [ObservableProperty] private IReadOnlyList<DocumentAction> _actions = Array.Empty<DocumentAction>();

    public IReadOnlyList<DocumentAction> Tools => Actions.Where(a => a.IsTool).ToList();
    public IReadOnlyList<DocumentAction> Buttons => Actions.Where(a => !a.IsTool).ToList();

    public bool Changed { get; protected set; }

    public event Action? CloseRequested;
    public virtual bool CanClose() => true;
    protected void Close() => CloseRequested?.Invoke();

    protected virtual bool OneActionAtATime => true;
    private readonly Infrastructure.BusyGate _running = new();

    protected async Task RunAsync(Func<Task> action, string? doneMessage = null)
    {
        // If another action holds the gate, this call returns at once and leaves Error and Status
        // unchanged.
        if (OneActionAtATime && !_running.TryEnter()) return;
        Error = null;
        Status = null;
        try
        {
            await action();
            // Changed is set only on success, and a ServiceException or a cancellation leaves it
            // untouched.
            Changed = true;
            Status = doneMessage;
        }
        catch (ServiceException ex) { Error = ex.Message; }
        catch (OperationCanceledException) { } // отменено, молчим
        finally { if (OneActionAtATime) _running.Leave(); }
        // These notices also follow a handled failure, so bound headings re-read any state the
        // action changed.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(HeadingNote));
        OnPropertyChanged(nameof(HeadingBadge));
        OnPropertyChanged(nameof(HeadingTone));
    }
}
