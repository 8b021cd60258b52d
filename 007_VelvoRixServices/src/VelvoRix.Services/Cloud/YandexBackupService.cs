/*
 * Keeps a copy of the database on Yandex Disk. The OAuth connection and upload history live in one
 * JSON setting, "Backup.Yandex", with both tokens encrypted by the secret protector.
 * UploadNewestAsync picks the newest local copy by the time parsed from its file name, uploads it
 * into this database's folder, trims that folder to Keep copies and saves the outcome in the same
 * setting. CopiesAsync and DownloadAsync go through SignedInTokenAsync, which refreshes the token
 * when needed and writes it back. A semaphore lets only one upload run at a time.
 */
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Services.Suppliers;
using VelvoRix.Services.Updates;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Cloud;

/// <summary>Копия базы, лежащая на Яндекс Диске.</summary>
public sealed record YandexCopy(string Folder, string Name, DateTime CreatedAt, BackupKind Kind, long Size)
{
    public string KindCaption => BackupService.KindCaption(Kind);
    public string SizeText => BackupService.SizeText(Size);
}

/// <summary>
/// Резервная копия базы на Яндекс Диске.
/// Папка на каждую базу своя.
/// </summary>
public sealed class YandexBackupService
{
    private YandexApp _app;
    private YandexOAuth _oauth;
    private YandexDiskClient _disk;
    private SettingsService _settings;
    private BackupService _backups;
    private AppPaths _paths;
    private ISecretProtector _protector;
    private IClock _clock;
    private ILogger<YandexBackupService> _logger;
    /// <summary>
    /// After each upload, copies in the current database's folder beyond this count are deleted,
    /// oldest first; other databases' folders are never trimmed.
    /// </summary>
    public const int Keep = 30;
    /// <summary>
    /// CopiesAsync lists every app folder starting with this prefix, so copies made from other
    /// databases show up too.
    /// </summary>
    private const string FolderPrefix = "Копии базы ";
    /// <summary>
    /// Keeps uploads to one at a time; two runs would each read the stored record and the later
    /// write would win.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    public YandexBackupService(YandexApp app, YandexOAuth oauth, YandexDiskClient disk,
        SettingsService settings, BackupService backups, AppPaths paths, ISecretProtector protector,
        IClock clock, ILogger<YandexBackupService> logger)
    {
        _app = app;
        _oauth = oauth;
        _disk = disk;
        _settings = settings;
        _backups = backups;
        _paths = paths;
        _protector = protector;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Доступно, когда приложение Яндекса задано и копии базы можно делать.</summary>
    public bool Available => _app.IsSet && _backups.CanCopy;

    public async Task<YandexBackupState> StateAsync()
    {
        var s = await ReadAsync();
        // A missing or unreadable setting gives null fields and Connected false.
        return new YandexBackupState(s?.Token is not null, s?.ConnectedAt, s?.LastAt, s?.LastFile, s?.Error);
    }

    /// <summary>
    /// A new record replaces the old one, so LastFile, LastAt and Error from an earlier connection
    /// are dropped.
    /// </summary>
    public Task ConnectAsync(YandexTokens tokens) => WriteAsync(new()
    {
        Token = _protector.Protect(tokens.AccessToken), Refresh = tokens.RefreshToken is null ? null : _protector.Protect(tokens.RefreshToken),
        Expires = tokens.ExpiresAt, ConnectedAt = _clock.Now
    });

    /// <summary>
    /// Writing null makes ReadAsync return null, so the service counts as signed out and upload
    /// history is gone.
    /// </summary>
    public Task DisconnectAsync() => _settings.SetAsync("Backup.Yandex", null);

    private async Task<string> TokenAsync(Stored stored, CancellationToken cancel)
    {
        // A null from Unprotect turns into an auth error that asks the user to sign in again.
        var token = _protector.Unprotect(stored.Token)
            ?? throw new YandexAuthException("Вход в Яндекс сделан на другом компьютере или под другим пользователем Windows — войдите снова.");

        // Refreshes only when expiry is within 30 days: a token expiring in 40 days is returned as
        // is, one expiring in 10 days is refreshed. Without a refresh token the current one is
        // used.
        if (stored.Expires > _clock.Now.AddDays(30) || stored.Refresh is null)
            return token;

        var refresh = _protector.Unprotect(stored.Refresh);
        if (refresh is null) return token;

        // Changes the caller's Stored in place; callers must write it back or the new tokens are
        // lost. If the reply has no refresh token, the old one is kept.
        var fresh = await _oauth.RefreshAsync(refresh, cancel);
        stored.Token = _protector.Protect(fresh.AccessToken);
        stored.Refresh = _protector.Protect(fresh.RefreshToken ?? refresh);
        stored.Expires = fresh.ExpiresAt;
        return fresh.AccessToken;
    }

    /// <summary>Своя папка по идентификатору базы; идентификатор создаётся при первом обращении.</summary>
    private async Task<string> FolderAsync()
    {
        var id = await _settings.GetAsync("Base.Id");
        if (string.IsNullOrWhiteSpace(id))
        {
            // The new id is saved, so every later call lands in the same folder.
            id = CheckIn.NewId();
            await _settings.SetAsync("Base.Id", id);
        }
        // Uses at most the first 8 characters of the id: "abcdef1234" gives "app:/Копии базы
        // abcdef12".
        return "app:/" + FolderPrefix + id[..Math.Min(8, id.Length)];
    }

    /// <summary>
    /// Все копии базы на Диске во всех папках копий, самые свежие — в начале.
    /// </summary>
    public async Task<List<YandexCopy>> CopiesAsync(CancellationToken cancel = default)
    {
        var token = await SignedInTokenAsync(cancel);
        var copies = new List<YandexCopy>();
        try
        {
            // Files whose names ParseName rejects are skipped.
            foreach (var folder in (await _disk.FoldersAsync(token, "app:/", cancel)).Where(f => f.StartsWith(FolderPrefix, StringComparison.Ordinal)))
                foreach (var f in await _disk.ListAsync(token, "app:/" + folder, cancel))
                    if (BackupService.ParseName(f.Name) is (var when, var kind))
                        copies.Add(new YandexCopy("app:/" + folder, f.Name, when, kind, f.Size));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            // Network errors and timeouts become a message for the user only when the caller has
            // not cancelled; a real cancellation passes through unchanged.
            throw new ServiceException("Нет связи с Яндекс Диском. Проверьте интернет и попробуйте ещё раз.", e);
        }
        return copies.OrderByDescending(c => c.CreatedAt).ToList();
    }

    /// <summary>
    /// Скачивает копию в общую папку копий — чтобы она сразу появилась в окне «Копии» как обычная.
    /// Ничего не ставится и не заменяется; уже скачанная копия не скачивается снова.
    /// </summary>
    public async Task<string> DownloadAsync(YandexCopy copy, CancellationToken cancel = default)
    {
        // A file with the same name already in the backups folder is returned without downloading;
        // its content is not compared.
        var local = Path.Combine(_paths.BackupsDir, copy.Name);
        if (File.Exists(local))
            return local;

        var token = await SignedInTokenAsync(cancel);
        // The target folder must exist before the download writes into it.
        Directory.CreateDirectory(_paths.BackupsDir);
        try
        {
            await _disk.DownloadAsync(token, copy.Folder + "/" + copy.Name, local, cancel);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            throw new ServiceException("Копия не скачалась — нет связи с Яндекс Диском. Попробуйте ещё раз.", e);
        }
        _logger.LogInformation("Backup downloaded from Yandex Disk: {File}", copy.Name);
        return local;
    }

    /// <summary>
    /// Отправляет на Диск самую свежую копию из папки копий, если её там ещё нет, и оставляет
    /// на Диске не больше <see cref="Keep"/> копий. Без входа в Яндекс ничего не делает.
    /// Возвращает текст ошибки, а при удаче — <c>null</c>; ошибка помнится до следующей удачи.
    /// </summary>
    public async Task<string?> UploadNewestAsync(CancellationToken cancel = default)
    {
        // If cancelled while waiting, the semaphore was never taken and the finally block is not
        // reached.
        await _busy.WaitAsync(cancel);
        try
        {
            var stored = await ReadAsync();
            // Not signed in counts as success: no upload and no error.
            if (stored?.Token is null) return null;

            // Picks the copy with the latest time parsed from its name; files with unparsed names
            // are ignored, and a missing folder gives null.
            var newest = Directory.Exists(_paths.BackupsDir)
                ? Directory.GetFiles(_paths.BackupsDir)
                    .Select(f => (File: f, Made: BackupService.ParseName(Path.GetFileName(f))))
                    .Where(f => f.Made is not null)
                    .OrderByDescending(f => f.Made!.Value.Item1)
                    .Select(f => f.File).FirstOrDefault()
                : null;
            // Skips the upload when this file already went up and the last run had no error; after
            // an error the same file is tried again.
            if (newest is null || (Path.GetFileName(newest) == stored.LastFile && stored.Error is null)) return null;

            try
            {
                var token = await TokenAsync(stored, cancel);
                var folder = await FolderAsync();
                await _disk.EnsureFolderAsync(token, folder, cancel);
                await _disk.UploadAsync(token, folder + "/" + Path.GetFileName(newest), newest, cancel);
                // Listed after the upload so the new copy counts: with 32 parsed copies the 2
                // oldest are deleted and 30 stay. Files with unparsed names are never deleted.
                foreach (var old in (await _disk.ListAsync(token, folder, cancel))
                             .Where(f => BackupService.ParseName(f.Name) is not null)
                             .OrderByDescending(f => BackupService.ParseName(f.Name)!.Value.Item1).Skip(Keep))
                    await _disk.DeleteAsync(token, folder + "/" + old.Name, cancel);
                stored.LastFile = Path.GetFileName(newest);
                stored.LastAt = _clock.Now;
                stored.Error = null;
                _logger.LogInformation("Backup uploaded to Yandex Disk: {File}", stored.LastFile);
            }
            catch (Exception e) when (e is ServiceException or HttpRequestException or IOException
                                      || e is TaskCanceledException && !cancel.IsCancellationRequested)
            {
                // ServiceException text is shown as is; network, IO and timeout failures get a
                // generic "will go next time" message.
                stored.Error = e is ServiceException ? e.Message : "Нет связи с Яндекс Диском — копия уйдёт в следующий раз.";
                _logger.LogWarning(e, "Backup was not uploaded to Yandex Disk");
            }
            // Saved on both outcomes, so refreshed tokens and the error message persist.
            await WriteAsync(stored);
            return stored.Error;
        }
        finally
        {
            _busy.Release();
        }
    }

    private async Task<string> SignedInTokenAsync(CancellationToken cancel)
    {
        var stored = await ReadAsync();
        if (stored?.Token is null)
            throw new ServiceException("Сначала войдите в Яндекс: Настройки → Резервные копии → «Войти в Яндекс…».");
        var token = await TokenAsync(stored, cancel);
        // Saved even when nothing was refreshed, so a refreshed token is never lost.
        await WriteAsync(stored);
        return token;
    }

    /// <summary>
    /// The JSON shape of the "Backup.Yandex" setting.
    /// </summary>
    private sealed class Stored
    {
        public string? Token { get; set; }
        public string? Refresh { get; set; }
        public DateTime Expires { get; set; }
        public DateTime? ConnectedAt { get; set; }
        public string? LastFile { get; set; }
        public DateTime? LastAt { get; set; }
        public string? Error { get; set; }
    }

    private async Task<Stored?> ReadAsync()
    {
        var json = await _settings.GetAsync("Backup.Yandex");
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Corrupt JSON is treated as not signed in.
        try { return JsonSerializer.Deserialize<Stored>(json); }
        catch (JsonException) { return null; }
    }

    private Task WriteAsync(Stored stored) =>
        _settings.SetAsync("Backup.Yandex", JsonSerializer.Serialize(stored));
}
