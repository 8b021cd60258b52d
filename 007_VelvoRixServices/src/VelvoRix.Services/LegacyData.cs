/*
 * Moves the old database file to its new path once, leaving a backup copy first and a short text
 * note in the old place; CleanUp later removes that note, an old help folder and old-named logs.
 * IsNote is how both methods recognise the note, so it is never mistaken for a real database to
 * take over.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VelvoRix.Services;

/// <summary>
/// Прежняя база (autoservice.db) и следы переименования.
/// </summary>
public static class LegacyData
{
    public const string NoteText = "Эта база перенесена в velvorix.db: программа теперь называется по-новому. "
        + "Запускайте новую программу.";

    public static string OldDatabasePath(AppPaths paths) => Path.Combine(paths.DataDir, "autoservice.db");

    /// <summary>
    /// Переносит прежнюю базу на новое место, если новой ещё нет. Перед
    /// переносом кладёт копию в резервные; на старом месте остаётся записка.
    /// Возвращает путь копии или null, если переносить нечего.
    /// </summary>
    public static string? TakeOverDatabase(AppPaths paths, DateTime now)
    {
        string old = OldDatabasePath(paths);
        // Once the new file exists or the old path holds only the note, later calls return null
        // and touch nothing.
        if (File.Exists(paths.DatabasePath) || !File.Exists(old) || IsNote(old))
        {
            return null;
        }

        // Журнал WAL вписывается в сам файл, чтобы копия была полной.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = old,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        // Pooling is off and the connection is disposed before copying, so no open handle stays on
        // the file while it is copied and moved.
        using (var connection = new SqliteConnection(builder.ToString()))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }

        Directory.CreateDirectory(paths.BackupsDir);
        string name = "velvorix_" + now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_before-app-update";
        string backup = Path.Combine(paths.BackupsDir, name + ".db");
        // If a backup with that timestamp already exists, names ending -2, -3 and so on are tried,
        // so no earlier backup is overwritten.
        for (int n = 2; File.Exists(backup); n++)
        {
            backup = Path.Combine(paths.BackupsDir, $"{name}-{n}.db");
        }

        File.Copy(old, backup);
        File.Move(old, paths.DatabasePath);
        // The sidecar files follow the database under the new name, overwriting any there, so they
        // stay paired with it.
        foreach (string suffix in new[] { "-wal", "-shm" })
        {
            if (File.Exists(old + suffix))
            {
                File.Move(old + suffix, paths.DatabasePath + suffix, true);
            }
        }

        File.WriteAllText(old, NoteText);
        return backup;
    }

    public static bool IsNote(string path)
    {
        try
        {
            // The size limit avoids reading a real database whole; a missing or unreadable file
            // counts as no note.
            return new FileInfo(path).Length < 1024 && File.ReadAllText(path) == NoteText;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Убирает записку на месте прежней базы, прежнюю справку
    /// и старые журналы под прежним именем.</summary>
    public static void CleanUp(AppPaths paths, string localAppData, DateTime now)
    {
        string old = OldDatabasePath(paths);
        if (IsNote(old))
        {
            File.Delete(old);
        }

        TryDelete(() => Directory.Delete(Path.Combine(localAppData, "AutoService.Help"), true));
        if (Directory.Exists(paths.LogsDir))
        {
            foreach (FileInfo log in new DirectoryInfo(paths.LogsDir).GetFiles("autoservice-*.log"))
            {
                // Only logs last written more than 30 days before now are deleted.
                if (log.LastWriteTime < now.AddDays(-30))
                {
                    TryDelete(log.Delete);
                }
            }
        }
    }

    /// <summary>
    /// Deletion is best effort: IO and access errors are swallowed so cleanup never stops startup.
    /// </summary>
    private static void TryDelete(Action delete)
    {
        try
        {
            delete();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }
}
