using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Data.Postgres;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services;

/// <summary>Перенос базы программы между Этим компьютером и сервером локальной сети.</summary>
public sealed partial class ServerTransferService
{
    private readonly AppPaths _paths;
    private readonly BackupService _backups;
    private readonly SettingsService _settings;
    private readonly IClock _clock;
    private readonly ILogger<ServerTransferService> _logger;

    public ServerTransferService(AppPaths paths, BackupService backups, SettingsService settings, IClock clock,
        ILogger<ServerTransferService> logger)
    {
        _paths = paths;
        _backups = backups;
        _settings = settings;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Понятное объяснение ошибки связи с сервером.</summary>
    public static string Explain(Exception ex, ServerConnection server) => ServerCheck.Explain(ex, server);

    /// <summary>
    /// Переносит базу этого компьютера на сервер. Ничего не переносит, если база уже на сервере
    /// или на сервере уже есть база программы.
    /// </summary>
    public async Task MoveAsync(ServerConnection server, IProgress<string>? progress = null)
    {
        if (_paths.IsServerBase)
            throw new ServiceException("База этого компьютера уже на сервере.");

        // The probe runs first, so a server that is unreachable or already holds a program base
        // stops the move before the backup or any other change.
        var info = await ProbeAsync(server);
        if (info.HasProgramBase)
            throw new ServiceException("На сервере уже есть база программы — перенос её не затрёт. Чтобы работать с ней, подключитесь к серверу («Подключиться к серверу»).");

        // Страховка перед тем, как отрезать базу: в её копии остаётся то, как она выглядела на этом компьютере.
        progress?.Report("Резервная копия базы этого компьютера…");
        await _backups.CreateAsync(BackupKind.BeforeServer);

        // Если база этого компьютера отстала от программы — сначала обновляем её до последней редакции.
        await using (var local = LocalBase())
        {
            // The server is migrated to the latest schema below, so the local source is brought to
            // the same schema first for the table-by-table copy to match.
            if ((await local.Database.GetPendingMigrationsAsync()).Any())
            {
                progress?.Report("Обновляю базу этого компьютера…");
                await local.Database.MigrateAsync();
            }
        }

        await _settings.KeepThisPcAsync();

        progress?.Report("Создаю базу на сервере…");
        await using (var remote = ServerBase(server))
        {
            await remote.Database.MigrateAsync();

            progress?.Report("Переношу данные…");
            // Источник — SQLite этого компьютера; приёмник — PostgreSQL. Копируется вся база целиком.
            await using var source = LocalBase();

            // Копирование — одной транзакцией: при ошибке на сервере ничего не останется.
            await source.Database.OpenConnectionAsync();
            await remote.Database.OpenConnectionAsync();
            // An exception before the commit disposes the transaction uncommitted, so no copied
            // rows stay on the server. The schema created by MigrateAsync above is not part of
            // this transaction.
            await using var transaction = await remote.Database.BeginTransactionAsync();

            await BaseCopier.CopyAsync(source, remote, true);

            // Проверяем по числу строк в каждой таблице: если не сошлось — лучше показать ошибку и не сдвинуться.
            var here = await BaseCopier.CountRowsAsync(source);
            var there = await BaseCopier.CountRowsAsync(remote);
            // A table missing on the server reads as 0 and counts as a mismatch unless it is empty
            // locally. Tables that exist only on the server are not compared.
            var mismatch = here.FirstOrDefault(t => there.GetValueOrDefault(t.Key) != t.Value);
            // FirstOrDefault returns a default pair with a null Key when every count matches.
            if (mismatch.Key != null)
                throw new ServiceException($"После переноса не сошлось число строк в таблице {mismatch.Key} — ничего не перенесено.");

            // Отмечаем в базе программы, какой версией она собрана: строку версии копия уже могла перенести.
            var version = await remote.Settings.FindAsync("Base.ProgramVersion")
                ?? remote.Settings.Add(new AppSetting { Key = "Base.ProgramVersion" }).Entity;
            // The value is always overwritten, whether the row came from the copy or was just
            // added.
            version.Value = BaseStateService.ProgramVersion;

            await remote.SaveChangesAsync();
            await transaction.CommitAsync();
        }

        // Теперь база программы — на сервере.
        server.Save(_paths.DataDir);
        KeepOldFile();

        _logger.LogInformation("The base of this PC moved to the server {Server}", server.Where);
    }

    /// <summary>
    /// Старый файл базы прячем рядом с данными. WAL и SHM убираем: они от закрытой базы, и pool соединений SQLite
    /// иначе откроет файл заново и заведёт пустую базу.
    /// </summary>
    private void KeepOldFile()
    {
        using (var conn = new SqliteConnection(_paths.ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // TRUNCATE writes the whole WAL into the main file, so the moved .db file is complete
            // on its own.
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cmd.ExecuteNonQuery();
        }

        // Pooled connections would keep the file open and could block the move.
        SqliteConnection.ClearAllPools();

        // The name has minute precision. A second move within the same minute finds the target
        // existing, and File.Move throws.
        var target = Path.Combine(_paths.DataDir, $"velvorix-before-server_{_clock.Now:yyyy-MM-dd_HH-mm}.db");
        File.Move(_paths.DatabasePath, target);

        // База закрыта, WAL перенесён в основной файл — файлы -wal/-shm остались и их можно убрать.
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var leftover = _paths.DatabasePath + suffix;
            if (File.Exists(leftover))
                File.Delete(leftover);
        }
    }

    private AppDbContext LocalBase() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_paths.ConnectionString).Options, null, null, null);

    private static AppDbContext ServerBase(ServerConnection server)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>();
        options.UsePostgres(server.ConnectionString);
        return new AppDbContext(options.Options, null, null, null);
    }
}
