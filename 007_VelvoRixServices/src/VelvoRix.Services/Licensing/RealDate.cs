namespace VelvoRix.Services.Licensing;

/// <summary>
/// Today's date by the last server time seen, not by the system clock.
///
/// Whatever a server answered last is the clock from then on, advanced by the
/// stopwatch: a monotonic measure that changing the system clock does not move.
/// Until a server time has been seen there is no date.
/// </summary>
public sealed class RealDate
{
    public void Seen(DateTimeOffset serverTime)
    {
        lock (_lock) { _serverUtc = serverTime.UtcDateTime; _since.Restart(); }
    }

    public DateOnly? Today
    {
        get
        {
            lock (_lock) return _serverUtc is { } c
                ? DateOnly.FromDateTime((c + _since.Elapsed).ToLocalTime()) : null;
        }
    }

    private DateTime? _serverUtc;
    private readonly object _lock = new();
    private readonly System.Diagnostics.Stopwatch _since = new();
}
