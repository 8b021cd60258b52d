using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services;

/// <summary>В базе есть изменения, которых эта программа не знает: её открывала программа новее.</summary>
public sealed class BaseNewerThanProgramException(string message) : ServiceException(message);

/// <summary>
/// Поднимает базу до редакции программы миграциями: новую создаёт, отставшую обновляет. Базу новее
/// программы не трогает.
/// </summary>
public sealed class DatabaseInitializer(IDbContextFactory<AppDbContext> dbFactory, BaseStateService state,
    AppPaths paths, ILogger<DatabaseInitializer> logger)
{
    /// <summary>Изменит ли открытие базы этой программой её устройство.</summary>
    public async Task<bool> NeedsUpdateAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return (await db.Database.GetPendingMigrationsAsync()).Any();
    }

    /// <summary>Проверяет базу, обновляет её и записывает в неё версию программы.</summary>
    /// <exception cref="BaseNewerThanProgramException">В базе изменения программы новее этой.</exception>
    /// <exception cref="ProgramOutdatedException">Базу уже пометила программа новее этой.</exception>
    public async Task InitializeAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var applied = (await db.Database.GetAppliedMigrationsAsync()).ToList();
        var known = db.Database.GetMigrations().ToList();

        var unknown = applied.Except(known).ToList();
        if (unknown.Count > 0)
            throw new BaseNewerThanProgramException(
                $"Базу обновляла более новая версия программы (в базе есть изменение «{unknown[^1]}»).");

        if (applied.Count > 0 && await state.CheckAsync() is { ProgramOutdated: true } check)
            throw new ProgramOutdatedException(check.BaseVersion);

        var pending = known.Except(applied).ToList();
        if (pending.Count > 0)
        {
            logger.LogInformation("Updating the base: {Pending}", string.Join(", ", pending));
            // Базу на сервере, с которой уже работали, другие компьютеры ждут, пока она обновляется.
            var busy = paths.IsServerBase && applied.Count > 0;
            if (busy) await state.BeginBusyAsync(BaseStateService.Updating);
            try { await db.Database.MigrateAsync(); }
            finally { if (busy) await state.EndBusyAsync(done: false); }
        }
        await state.StampVersionAsync();
    }
}
