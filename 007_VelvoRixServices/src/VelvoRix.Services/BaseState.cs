using System.Globalization;
using System.Reflection;
using System.Text;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>Состояние текущей базы: обновляется ли она, какая в ней версия и можно ли работать.</summary>
public sealed record BaseCheck(
    string? BusyBy,
    string? BusyWhat,
    bool ProgramOutdated,
    string BaseVersion,
    bool Restored) { }

/// <summary>Программа старее версии, записанной в базе.</summary>
public sealed class ProgramOutdatedException : ServiceException
{
    public ProgramOutdatedException(string baseVersion)
        : base($"С базой работает более новая версия программы ({baseVersion}).") => BaseVersion = baseVersion;

    public string BaseVersion { get; }
}

public sealed class BaseStateService(IDbContextFactory<AppDbContext> dbFactory, AppPaths paths, ThisPc pc, IClock clock)
{
    /// <summary>Начало application_name; за ним — имя ПК в Base64.</summary>
    public const string ApplicationPrefix = "VelvoRix ";
    const string BusyKey = "Base.Maintenance";
    public static readonly TimeSpan BusyAtMost = TimeSpan.FromMinutes(15);
    public const string Updating = "обновляет программу";
    public const string Restoring = "восстанавливает базу из копии";
    public const string Cleaning = "очищает базу";

    public static string ProgramVersion { get; } = ReadVersion();

    /// <summary>Имя под которым нынешний процесс держит вход в базу.</summary>
    public static string ApplicationName(string pcName) =>
        ApplicationPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(pcName));

    /// <summary>Читает метку хода работ, версию базы и метку восстановления.</summary>
    public async Task<BaseCheck> CheckAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Новая пустая база на сервере: таблиц ещё нет, их создаст DatabaseInitializer.
        if (!(await db.Database.GetAppliedMigrationsAsync()).Any())
            return new BaseCheck(null, null, false, "нет", false);
        var keys = new[] { BusyKey, "Base.ProgramVersion", "Base.Restored" };
        var values = await db.Settings
            .Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value);
        var who = Busy(values.GetValueOrDefault(BusyKey));
        // Restored is true whenever the key exists, whatever its value.
        return new BaseCheck(
            who?.who, who?.what,
            IsNewer(values.GetValueOrDefault("Base.ProgramVersion"), ProgramVersion),
            values.GetValueOrDefault("Base.ProgramVersion") ?? "неизвестно",
            values.GetValueOrDefault("Base.Restored") != null);
    }

    /// <summary>Рабочие места, сейчас державшие базу открытой — их предупреждают перед обновлением.</summary>
    public async Task<List<string>> OtherPcsAsync()
    {
        // Одно рабочее место может держать несколько входов, поэтому имена ПК сводятся без повторов.
        if (!paths.IsServerBase)
            return [];
        await using var db = await dbFactory.CreateDbContextAsync();
        // pg_backend_pid() excludes this query's own connection; the LIKE keeps only this
        // program's connections.
        var names = await db.Database.SqlQueryRaw<string>(
            $"SELECT DISTINCT application_name AS \"Value\" FROM pg_stat_activity WHERE datname = current_database() " +
            $"AND pid <> pg_backend_pid() AND application_name LIKE '{ApplicationPrefix}%'")
            .ToListAsync();
        // Names that aren't Base64 are dropped, and so is this machine's own name.
        return names.Select(PcOf).OfType<string>()
            .Where(n => n != pc.Name).Distinct().Order().ToList();
    }

    /// <summary>Ставит метку хода работ на базе: что делается, на каком ПК и когда.</summary>
    public async Task BeginBusyAsync(string what) =>
        await SetAsync(BusyKey, $"{what}|{pc.Name}|{clock.Now.ToString("s", CultureInfo.InvariantCulture)}");

    /// <summary>Снимает её; done — когда обновление прошло до конца и программа стала новее базы.</summary>
    public async Task EndBusyAsync(bool done = true)
    {
        await SetAsync(BusyKey, null);
        // With done=false the base keeps its old version, for example after an unfinished update.
        if (done) await StampVersionAsync();
    }

    /// <summary>Записывает в базу версию этой программы.</summary>
    public Task StampVersionAsync() =>
        SetAsync("Base.ProgramVersion", ProgramVersion);

    async Task SetAsync(string key, string? value)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var s = await db.Settings.FindAsync(key);
        // A null value deletes the row, so a missing key means no value.
        if (value == null) { if (s != null) db.Settings.Remove(s); }
        else if (s == null) db.Settings.Add(new AppSetting { Key = key, Value = value });
        else s.Value = value;
        await db.SaveChangesAsync();
    }

    /// <summary>Разбирает метку «что|ПК|когда»: null, если её нет, она своя или устарела.</summary>
    (string what, string who)? Busy(string? value)
    {
        var p = value?.Split('|');
        // Exactly three parts are required; a mark of any other shape counts as no mark.
        if (p is not [var what, var pcName, var stamp])
            return null;
        // The machine's own mark is ignored, and so is one older than BusyAtMost (15 minutes), so
        // a mark from a machine that stopped mid-work expires by itself.
        if (!DateTime.TryParseExact(stamp, "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            || pcName == pc.Name || clock.Now - at > BusyAtMost)
            return null;
        return (what, pcName);
    }

    /// <summary>Имя ПК из application_name; null, если хвост не в Base64.</summary>
    static string? PcOf(string applicationName)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(applicationName[ApplicationPrefix.Length..])); }
        catch (FormatException) { return null; }
    }

    static bool IsNewer(string? baseVersion, string program)
    {
        // Only the part before '-' is compared as a version, so 1.10.0 beats 1.9.0, where a plain
        // string comparison would say the opposite.
        if (Version.TryParse(baseVersion?.Split('-')[0], out var a)
            && Version.TryParse(program.Split('-')[0], out var b) && a != b)
            return a > b;
        // Equal or unparsable numbers fall back to ordinal comparison; a null base version
        // compares lower, so an unstamped base never counts as newer.
        return string.Compare(baseVersion, program, StringComparison.Ordinal) > 0;
    }

    static string ReadVersion()
    {
        var v = typeof(BaseStateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        // Часть после «+» — метаданные сборки; в базу записывается только сама версия.
        var plus = v.IndexOf('+');
        // For example, 1.4.2+abc becomes 1.4.2.
        return plus > 0 ? v[..plus] : v;
    }
}
