using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VelvoRix.Data;

namespace VelvoRix.Services;

/// <summary>
/// Узнаёт время БАЗЫ программы — часы того компьютера, где сама база (на котором
/// запущен сервер PostgreSQL) — и записывает разницу относительно часов этого
/// компьютера, чтобы все компьютеры писали даты по одним часам.
/// </summary>
public sealed class ServerTimeService(
    IDbContextFactory<AppDbContext> dbFactory,
    AppPaths paths,
    ServerClock clock,
    ILogger<ServerTimeService> logger)
{
    public async Task<TimeSpan?> SyncAsync(CancellationToken cancel = default)
    {
        // Only a base on a server has its own clock; a local base runs on this computer's clock.
        if (!paths.IsServerBase) return null;

        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(cancel);

            var local = DateTime.Now;
            var server = await db.Database.SqlQueryRaw<DateTime>("SELECT LOCALTIMESTAMP AS \"Value\"").SingleAsync(cancel);
            var midpoint = local + (DateTime.Now - local) / 2;

            var offset = server - midpoint;
            // A difference below the noise is the request round trip, not a real offset.
            if (offset.Duration() < Noise) offset = TimeSpan.Zero;

            var previous = clock.Offset;
            if ((offset - previous).Duration() >= TimeSpan.FromMinutes(1))
                logger.LogWarning("The clock of this PC differs from the server of the base by {Offset}: the time of the server is taken", offset);

            clock.Offset = offset;
            return offset;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without the server there is no time of the server — the clock stays as it was.
            logger.LogInformation("The time of the server of the base is not known: {Message}", ex.Message);
            return null;
        }
    }

    // Offsets below this are treated as network delay and ignored.
    private static readonly TimeSpan Noise = TimeSpan.FromSeconds(2);
}
