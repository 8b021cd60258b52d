/*
 * Makes, lists and restores copies of the base, and names each copy so that it can be read back
 * later. CreateAsync puts the time and the kind's tag into the file name, and ParseName reads both
 * back for List and EnsureDailyAsync. A server base is copied with BaseCopier into a new SQLite
 * file, while a local base uses SQLite's own backup call. RestoreAsync first calls CreateAsync to
 * keep the current data, then overwrites the base by the same two routes in reverse.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services;

/// <summary>
/// Резервные копии базы: файлы <c>velvorix_ДАТА_ВРЕМЯ_случай.db</c> в папке копий и, если назначена папка облака,
/// ещё и там. Базу на сервере копирует основной компьютер — в такой же файл SQLite, без снимков нарядов.
/// </summary>
public sealed partial class BackupService(
    AppPaths paths,
    SettingsService settings,
    BaseStateService state,
    UserSession session,
    AuditService audit,
    IDbContextFactory<AppDbContext> dbFactory,
    IClock clock,
    ILogger<BackupService> logger)
{
    /// <summary>
    /// Maps each kind to its file-name tag and its caption; ParseName looks tags up here, so every
    /// tag must be unique and made of lowercase words joined by hyphens.
    /// </summary>
    private static readonly (BackupKind Kind, string Tag, string Caption)[] Kinds =
    [
        (BackupKind.Daily, "daily", "Ежедневная"),
        (BackupKind.Manual, "manual", "Вручную"),
        (BackupKind.Exit, "exit", "При выходе"),
        (BackupKind.PreUpdate, "before-app-update", "Перед обновлением программы"),
        (BackupKind.BeforeImport, "before-import", "Перед загрузкой данных"),
        (BackupKind.BeforeServer, "before-server", "Перед переносом на сервер"),
        (BackupKind.BeforeCleanup, "before-cleanup", "Перед очисткой базы"),
        (BackupKind.BeforeRestore, "before-restore", "Перед восстановлением"),
    ];

    /// <summary>Копии делает этот компьютер: с базой на сервере — только основной.</summary>
    public bool CanCopy => !paths.IsServerBase || !session.IsOfficePc;

    /// <summary>
    /// First throws if a kind is missing from Kinds.
    /// </summary>
    public static string KindCaption(BackupKind kind) => Kinds.First(k => k.Kind == kind).Caption;

    /// <summary>
    /// Each step divides by 1024 and keeps at most one decimal, with a Russian decimal comma: 1536
    /// gives "1,5 КБ" and 2048 gives "2 КБ".
    /// </summary>
    public static string SizeText(long bytes)
    {
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        return bytes switch
        {
            < 1024 => $"{bytes} Б",
            < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", ru) + " КБ",
            < 1024L * 1024 * 1024 => (bytes / 1024.0 / 1024).ToString("0.#", ru) + " МБ",
            _ => (bytes / 1024.0 / 1024 / 1024).ToString("0.#", ru) + " ГБ",
        };
    }

    /// <summary>Папка копий внутри папки облака.</summary>
    public static string CloudBackupsDir(string cloudFolder) => Path.Combine(cloudFolder, "VelvoRix-backup");

    /// <summary>Когда и по какому случаю сделана копия — по имени файла; чужой файл — null.</summary>
    public static (DateTime When, BackupKind Kind)? ParseName(string fileName)
    {
        // Group 1 is the timestamp and group 2 is the tag; a "-N" counter added by CreateAsync is
        // matched but not kept.
        var match = NamePattern().Match(fileName);
        if (!match.Success
            || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var at))
            return null;
        // When no tag matches, FirstOrDefault on the tuple array returns a default whose Tag is
        // null, so a file with an unknown tag yields null.
        var kind = Kinds.FirstOrDefault(k => k.Tag == match.Groups[2].Value);
        return kind.Tag is null ? null : (at, kind.Kind);
    }

    /// <summary>
    /// The tag part also accepts hyphenated tags such as before-app-update, and an optional
    /// "-digits" before ".db" for names that collided.
    /// </summary>
    [GeneratedRegex(@"^velvorix_(\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2})_([a-z]+(?:-[a-z]+)*)(?:-\d+)?\.db$")]
    private static partial Regex NamePattern();

    /// <summary>Копии в папке копий, самые свежие — первыми.</summary>
    public List<BackupInfo> List()
    {
        // A missing folder gives an empty list instead of an exception.
        if (!Directory.Exists(paths.BackupsDir)) return [];
        // Files whose names fail ParseName are left out, so foreign .db files never appear.
        return Directory.EnumerateFiles(paths.BackupsDir, "*.db")
            .Select(f => (File: new FileInfo(f), Name: ParseName(Path.GetFileName(f))))
            .Where(f => f.Name is not null)
            .Select(f => new BackupInfo(f.File.FullName, f.File.Name, f.Name!.Value.When, f.Name.Value.Kind, f.File.Length))
            .OrderByDescending(b => b.CreatedAt)
            .ToList();
    }

    /// <summary>Ежедневная копия, если сегодня её ещё не было; иначе null.</summary>
    public async Task<BackupResult?> EnsureDailyAsync()
    {
        if (!CanCopy) return null;
        var today = clock.Now.Date;
        // Only local files whose names carry the daily tag and today's date from clock.Now count;
        // cloud copies are not checked.
        if (List().Any(b => b.Kind == BackupKind.Daily && b.CreatedAt.Date == today)) return null;
        return await CreateAsync(BackupKind.Daily);
    }

    /// <summary>Делает копию базы и, если назначена папка облака, кладёт её и туда.</summary>
    public async Task<BackupResult> CreateAsync(BackupKind kind)
    {
        Directory.CreateDirectory(paths.BackupsDir);
        // Uses the invariant culture so the timestamp matches the format that ParseName expects.
        var name = "velvorix_" + clock.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_"
            + Kinds.First(k => k.Kind == kind).Tag;
        var file = Path.Combine(paths.BackupsDir, name + ".db");
        // If the name is taken, it tries -2, -3 and so on until a free file name turns up.
        for (var n = 2; File.Exists(file); n++)
            file = Path.Combine(paths.BackupsDir, $"{name}-{n}.db");

        if (paths.IsServerBase)
        {
            await using var server = await dbFactory.CreateDbContextAsync();
            await using var copy = FileBase(file);
            // The new file gets the schema from migrations before the server data is copied in
            // without photos.
            await copy.Database.MigrateAsync();
            await server.Database.OpenConnectionAsync();
            await copy.Database.OpenConnectionAsync();
            await BaseCopier.CopyAsync(server, copy, photos: false);
        }
        else
        {
            await using var source = new SqliteConnection(paths.ConnectionString);
            await using var target = new SqliteConnection(Plain(file));
            source.Open();
            target.Open();
            // SQLite's online backup copies the open base page by page into the target file.
            source.BackupDatabase(target);
            // Копия — один файл, без журнала WAL рядом.
            await using var journal = target.CreateCommand();
            journal.CommandText = "PRAGMA journal_mode=DELETE;";
            await journal.ExecuteNonQueryAsync();
        }

        string? cloudPath = null, cloudError = null;
        // Runs only when the setting is a non-empty string; an existing file of the same name in
        // the cloud folder is overwritten.
        if (await settings.GetAsync("Backup.CloudFolder") is { Length: > 0 } cloud)
        {
            try
            {
                var dir = CloudBackupsDir(cloud);
                Directory.CreateDirectory(dir);
                cloudPath = Path.Combine(dir, Path.GetFileName(file));
                File.Copy(file, cloudPath, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                cloudPath = null;
                cloudError = ex.Message;
                logger.LogWarning(ex, "The copy of the base did not go to the cloud folder {Folder}", cloud);
            }
        }

        logger.LogInformation("Backup made: {File}", file);
        await audit.WriteAsync(AuditAction.Backup, KindCaption(kind) + ": " + Path.GetFileName(file));
        return new BackupResult(file, cloudPath, cloudError);
    }

    /// <summary>
    /// Заменяет данные базы данными копии; текущая база перед этим сохраняется отдельной копией.
    /// После восстановления программа открывается заново.
    /// </summary>
    public async Task RestoreAsync(string file)
    {
        // If this safety copy throws, the method stops before anything is overwritten.
        await CreateAsync(BackupKind.BeforeRestore);

        if (paths.IsServerBase)
        {
            // The busy state is always ended in finally, with done: false even after success.
            await state.BeginBusyAsync(BaseStateService.Restoring);
            try
            {
                await using var copy = FileBase(file);
                await using var server = await dbFactory.CreateDbContextAsync();
                server.AllowedWhenReadOnly = true;
                await copy.Database.OpenConnectionAsync();
                await server.Database.OpenConnectionAsync();
                await using var transaction = await server.Database.BeginTransactionAsync();
                // Distinct covers several entity types that share a table, and OfType drops types
                // without a table name.
                var tables = server.Model.GetEntityTypes().Select(t => t.GetTableName()).OfType<string>().Distinct()
                    .Select(t => "\"" + t + "\"");
                // All mapped tables are truncated in one statement, which also resets their
                // identity counters. Because it runs inside the transaction, a failed copy rolls
                // back the truncation.
                await server.Database.ExecuteSqlRawAsync($"TRUNCATE {string.Join(", ", tables)} RESTART IDENTITY CASCADE");
                await BaseCopier.CopyAsync(copy, server);
                await transaction.CommitAsync();
            }
            finally
            {
                await state.EndBusyAsync(done: false);
            }
        }
        else
        {
            // Clears pooled connections to the live file so that none stays open while the file is
            // overwritten.
            SqliteConnection.ClearAllPools();
            // The copy is opened read-only, so restoring never changes the chosen backup file.
            await using var source = new SqliteConnection(Plain(file) + ";Mode=ReadOnly");
            await using var target = new SqliteConnection(paths.ConnectionString + ";Pooling=False");
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }

        logger.LogWarning("The base restored from {File}", file);
        await audit.WriteAsync(AuditAction.RestoreBackup, Path.GetFileName(file));
    }

    /// <summary>
    /// Pooling is off so that no connection keeps the file open after it is disposed.
    /// </summary>
    private static string Plain(string file) => new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();

    /// <summary>
    /// Builds a context over a single SQLite file; the other three constructor arguments are passed
    /// as null.
    /// </summary>
    private static AppDbContext FileBase(string file) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(Plain(file)).Options, null, null, null);
}
