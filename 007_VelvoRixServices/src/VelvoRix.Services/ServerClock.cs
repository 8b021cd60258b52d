using VelvoRix.Data;

namespace VelvoRix.Services;

/// <summary>
/// Часы с поправкой до часов сервера базы: текущее время этого компьютера плюс
/// смещение, найденное при синхронизации с сервером.
/// </summary>
public sealed class ServerClock : IClock
{
    private long _offsetTicks;

    public TimeSpan Offset
    {
        get => TimeSpan.FromTicks(Interlocked.Read(ref _offsetTicks));
        internal set => Interlocked.Exchange(ref _offsetTicks, value.Ticks);
    }

    public DateTime Now => DateTime.Now + Offset;
}
