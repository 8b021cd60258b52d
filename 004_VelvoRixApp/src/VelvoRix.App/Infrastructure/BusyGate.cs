namespace VelvoRix.App.Infrastructure;

/// <summary>Guards single execution of UI commands.</summary>
public sealed class BusyGate
{
    public bool IsBusy { get; private set; }
    public bool TryEnter() { if (IsBusy) return false; IsBusy = true; return true; }
    public void Leave() => IsBusy = false;
}
