using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>Ключ–значение настроек. Имя — по сущности. Доступ — через фабрику контекстов.</summary>
public sealed class SettingsService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly AppPaths _paths;

    // Не даёт двум потокам этого процесса одновременно читать и писать this-pc.json.
    private readonly Lock _thisPc = new();

    public SettingsService(IDbContextFactory<AppDbContext> dbFactory, AppPaths paths)
    {
        _factory = dbFactory;
        _paths = paths;
    }

    private string ThisPcFile => Path.Combine(_paths.DataDir, "this-pc.json");

    /// <summary>
    /// Настройка: для компьютера — из this-pc.json, для базы — из таблицы
    /// Settings (та, что лежит у всех в папке).
    /// </summary>
    public async Task<string?> GetAsync(string key)
    {
        // Keys of this computer are looked up in this-pc.json first. Only when a key is absent
        // there does the shared table answer, and with a server base not even then.
        if (SettingKeys.ThisPc.Contains(key))
        {
            // The lock covers only the file read and is released before any await, since a lock
            // block cannot contain one.
            lock (_thisPc)
            {
                if (ReadThisPc().TryGetValue(key, out var local))
                    return local;
            }
            // С серверной базой ключ этого компьютера в общей таблице не ищут.
            if (_paths.IsServerBase)
                return null;
        }
        await using var db = await _factory.CreateDbContextAsync();
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key);
        return row?.Value;
    }

    /// <summary>Сохранить непрочитанный текст настройки под ключом с суффиксом .bad.</summary>
    public async Task KeepBrokenAsync(string key, string json)
    {
        var aside = key + ".bad";
        // Comparing first means broken text that is seen again on every retry is stored once, not
        // rewritten each time.
        if (await GetAsync(aside) != json) await SetAsync(aside, json);
    }

    /// <summary>
    /// Изменить настройку, которую хранят как JSON, так, чтобы две программы не
    /// затёрли друг другу: запись проходит, только если значение в базе всё ещё
    /// то, что было прочитано, иначе попытку повторяют.
    /// Параметры десериализации передают так же, как сериализации — на обеих
    /// сторонах они обязаны совпасть.
    /// </summary>
    public async Task<T> UpdateJsonAsync<T>(string key, T fallback, Func<T, T> change,
                                            JsonSerializerOptions? options = null)
    {
        options ??= PlainJson;
        // There are at most five attempts. Each one gets its own context, so an Add that failed to
        // save does not carry into the next.
        for (var attempt = 1; ; attempt++)
        {
            await using var db = await _factory.CreateDbContextAsync();
            var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key);
            var old = row?.Value;

            T current;
            try
            {
                // Empty or whitespace text and the JSON literal null both give the fallback.
                current = string.IsNullOrWhiteSpace(old)
                    ? fallback : JsonSerializer.Deserialize<T>(old, options) ?? fallback;
            }
            catch (JsonException)
            {
                // Испорченный текст сначала откладывают в сторону.
                await KeepBrokenAsync(key, old!);
                current = fallback;
            }

            var next = change(current);
            var text = JsonSerializer.Serialize(next, options);

            // Значение не изменилось — записывать нечего.
            if (text == old)
                return next;

            if (row is null)
            {
                db.Settings.Add(new AppSetting { Key = key, Value = text });
                try
                {
                    await db.SaveChangesAsync();
                    return next;
                }
                // Ту же запись в это время вставил другой компьютер.
                catch (Exception ex) when ((ex is DbUpdateException or ServiceException) && attempt < 5)
                {
                    continue;   // перечитать: эту запись уже поменял другой
                }
            }

            // Меняют — сравнивая то, что прочитали.
            var set = db.Settings;
            // The update matches only if Value still equals what was read. A result of 1 means
            // nobody changed it in between, and 0 means reread and try again.
            if (await set.Where(s => s.Key == key && s.Value == old)
                         .ExecuteUpdateAsync(u => u.SetProperty(s => s.Value, text)) == 1)
                return next;

            if (attempt >= 5)
                throw new ServiceException(
                    "Эту настройку в это же время меняли на другом компьютере. Повторите.");
        }
    }

    /// <summary>
    /// This instance is shared so that reads and writes use the same default options when the
    /// caller passes none.
    /// </summary>
    private static readonly JsonSerializerOptions PlainJson = new();

    /// <summary>Настройка из файла этого компьютера, без обращения к базе.</summary>
    public string? GetThisPc(string key)
    {
        lock (_thisPc)
            return ReadThisPc().TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Ключи этого компьютера — в файл this-pc.json, остальные — в общую таблицу.
    /// </summary>
    public async Task SetAsync(string key, string value)
    {
        if (SettingKeys.ThisPc.Contains(key))
        {
            lock (_thisPc)
            {
                // With toWrite a busy file throws instead of falling back to the backup, whose
                // older values would otherwise overwrite the newer file.
                var all = ReadThisPc(toWrite: true);
                all[key] = value;
                try
                {
                    Directory.CreateDirectory(_paths.DataDir);
                    // Writing to a temporary file and swapping it in keeps the old file intact if
                    // writing fails. File.Replace also leaves the previous version as .bak, which
                    // recovery reads.
                    var tmp = ThisPcFile + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));
                    if (File.Exists(ThisPcFile)) File.Replace(tmp, ThisPcFile, ThisPcBackup, true);
                    else File.Move(tmp, ThisPcFile);
                }
                catch (IOException ex)
                {
                    // Файл занят — сообщить, а не терять изменение молча.
                    throw new ServiceException(ThisPcBusy, ex);
                }
            }
            return;
        }

        await using var db = await _factory.CreateDbContextAsync();
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == key);
        if (row is null) db.Settings.Add(new AppSetting { Key = key, Value = value });
        else row.Value = value;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Переносит в файл этого компьютера ключи, которых там ещё нет, из общей
    /// таблицы. Уже записанные не трогает.
    /// </summary>
    public async Task KeepThisPcAsync()
    {
        // The file check and GetAsync run separately, so the lock is never held across an await.
        // With a server base GetAsync returns null for keys missing from the file, so nothing is
        // copied.
        foreach (var key in SettingKeys.ThisPc)
        {
            bool has;
            lock (_thisPc) has = ReadThisPc().ContainsKey(key);
            if (!has && await GetAsync(key) is { } text)
                await SetAsync(key, text);
        }
    }

    /// <summary>
    /// Этот компьютер работает с серверной базой и отмечен как офисный.
    /// </summary>
    public async Task<bool> IsOfficePcAsync() =>
        _paths.IsServerBase && await GetAsync(SettingKeys.PcRole) == SettingKeys.OfficePc;

    private string ThisPcBackup => ThisPcFile + ".bak";

    private const string ThisPcBusy =
        "Настройки этого компьютера (файл this-pc.json в папке данных) сейчас "
        + "заняты другой программой — изменение не сохранено. Повторите через минуту.";

    private Dictionary<string, string> ReadThisPc(bool toWrite = false)
    {
        // A missing file is an empty set, not an error, and it is not retried.
        if (!File.Exists(ThisPcFile))
            return new();

        // This allows up to seven 50 ms waits, about 350 ms, while the lock is held. The eighth
        // IOException reaches the last handler.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A file holding just null gives an empty set.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(ThisPcFile)) ?? new();
            }
            catch (JsonException)
            {
                // Испорченный файл откладывают и восстанавливают из резервной копии.
                return BringBackThisPc();
            }
            catch (IOException) when (attempt < 8)
            {
                Thread.Sleep(50);   // файл занят — подождать и повторить
            }
            catch (IOException ex)
            {
                // Для записи читать резервную копию нельзя — изменения бы потерялись.
                if (toWrite) throw new ServiceException(ThisPcBusy, ex);
                return ReadThisPcBackup() ?? new();
            }
        }
    }

    private Dictionary<string, string>? ReadThisPcBackup()
    {
        try
        {
            return File.Exists(ThisPcBackup)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ThisPcBackup))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>Испорченный файл — в сторону, а на его место — резервная копия или пустой набор.</summary>
    private Dictionary<string, string> BringBackThisPc()
    {
        try
        {
            // The name has one-second resolution, so a second failure within the same second
            // overwrites the earlier copy.
            File.Copy(ThisPcFile,
                Path.Combine(_paths.DataDir, $"this-pc.bad-{DateTime.Now:yyyyMMdd-HHmmss}.json"), true);
            var recovered = ReadThisPcBackup();
            // Restoring the backup, or writing an empty object, lets the next read succeed instead
            // of recovering again.
            if (recovered is not null) File.Copy(ThisPcBackup, ThisPcFile, true);
            else File.WriteAllText(ThisPcFile, "{}");
            return recovered ?? new();
        }
        catch (IOException)
        {
            // If the broken file cannot be copied or replaced, it stays as it is and only the
            // backup contents are returned.
            return ReadThisPcBackup() ?? new();
        }
    }
}
