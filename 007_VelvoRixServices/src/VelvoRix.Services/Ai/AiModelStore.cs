using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using VelvoRix.Services;

namespace VelvoRix.Services.Ai;

/// <summary>
/// Установленные по кнопке языковые модели. Лежат под AppPaths.DataDir\ai — каждый набор своей папкой.
/// Сначала качаем со своего сервера (AiCatalog.Mirror), запасной адрес берётся из каталога, и каждый файл сверяется по sha256.
/// Перезапись на месте запрещена: новый файл — рядом, и только после проверки он занимает место прежнего.
/// </summary>
public sealed class AiModelStore
{
    private const long BytesPerGb = 1024L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string? _mirror;
    private readonly SemaphoreSlim _one = new(1, 1);

    public AiModelStore(AppPaths paths) : this(paths, new HttpClientHandler(), AiCatalog.Mirror) { }

    public AiModelStore(AppPaths paths, HttpMessageHandler handler, string? mirror = null)
    {
        // The trailing slash is trimmed because the URL is built by adding "/" before the mirror
        // path.
        _mirror = mirror?.TrimEnd('/');
        Root = Path.Combine(paths.DataDir, "ai");
        // HttpClient's default timeout would cut off large downloads. Only the cancellation token
        // stops a request here.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("VelvoRix", typeof(AiModelStore).Assembly.GetName().Version?.ToString(3) ?? "1"));
    }

    public string Root { get; }
    /// <summary>
    /// Relative paths always use '/' and are converted to the platform separator.
    /// </summary>
    public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    private string MarkOf(AiSet set) => Path.Combine(Root, set.Id + ".ok");

    /// <summary>Готов к работе: отметка есть, того же выпуска, и все файлы на месте.</summary>
    public bool IsInstalled(AiSet set) => File.Exists(MarkOf(set))
        && File.ReadAllText(MarkOf(set)).Trim() == set.Version.ToString()
        && set.Outputs.All(o => File.Exists(PathOf(o)));

    /// <summary>Файл набора на месте и нужного размера.</summary>
    public bool Has(AiSet set, string path)
    {
        var full = PathOf(path);
        // First throws if the path is not listed in the set's files.
        return File.Exists(full) && new FileInfo(full).Length == set.Files.First(f => f.Path == path).Size;
    }

    /// <summary>sha256 файла — по нему сверяем и то, что лежит на диске, и то, что пришло.</summary>
    public static string Sha256Of(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    /// <summary>
    /// Если часть набора обновилась на сервере, докачивает её — фоном, без его участия.
    /// Выпуск отметки не трогает.
    /// </summary>
    public async Task<bool> BringUpToDateAsync(AiSet set, string path, CancellationToken cancel = default)
    {
        var file = set.Files.First(f => f.Path == path);
        var target = PathOf(path);
        // && binds tighter than ||. The method does nothing if the set is not installed, or if the
        // file already matches in both size and hash.
        if (!IsInstalled(set) || File.Exists(target) && new FileInfo(target).Length == file.Size && Sha256Of(target) == file.Sha256)
        {
            return false;
        }
        // A zero timeout means it never queues behind a running download. It simply reports that
        // nothing was done.
        if (!await _one.WaitAsync(0, cancel))
        {
            return false;
        }
        try
        {
            await FetchAsync(file, _ => { }, cancel);
            return true;
        }
        finally
        {
            _one.Release();
        }
    }

    private string GpuFailedMark => PathOf("llama-gpu/failed.txt");

    /// <summary>Чем уже отказала эта видеокарта, или null (первая строка — видеокарта, дальше — почему).</summary>
    public string? GpuFailure(GpuCard card)
    {
        try
        {
            if (!File.Exists(GpuFailedMark))
            {
                return null;
            }
            var lines = File.ReadAllLines(GpuFailedMark);
            // A recorded failure applies only when the first line names this exact card. A mark
            // left by another card is ignored.
            return lines.Length > 0 && lines[0] == card.Name ? string.Join(" ", lines.Skip(1)) : null;
        }
        catch (IOException)
        {
            return null; // не прочитать — считаем, что отказа нет
        }
    }

    public void MarkGpuFailed(GpuCard card, string why)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GpuFailedMark)!);
            File.WriteAllLines(GpuFailedMark, [card.Name, why]);
        }
        catch (IOException)
        {
            // Не вышло отметить — идём дальше.
        }
    }

    /// <summary>Сколько набор занимает на диске (целые файлы и остатки неоконченных загрузок).</summary>
    public long SizeOnDisk(AiSet set) => set.Files.Where(f => f.Unzip is null).Select(f => f.Path).Concat(set.Outputs).Distinct()
        .SelectMany(o => new[] { PathOf(o), PathOf(o) + ".part" })
        .Concat(set.Files.Where(f => f.Unzip is not null).Select(f => PathOf("_download/" + f.Path) + ".part"))
        .Where(File.Exists).Sum(f => new FileInfo(f).Length);

    /// <summary>
    /// Скачивает набор целиком. Оборвалась сеть или выключили питание — уже скачанное в следующий раз остаётся:
    /// <c>&lt;файл&gt;.part</c> докачивается, <c>_download</c> дочищается.
    /// </summary>
    public async Task DownloadAsync(AiSet set, IProgress<AiProgress>? progress = null, CancellationToken cancel = default)
    {
        // The same one-at-a-time gate is used here, but a busy gate is an error for the user
        // rather than a silent skip.
        if (!await _one.WaitAsync(0, cancel))
        {
            throw new ServiceException("Уже скачивается другой набор — дождитесь его.");
        }
        try
        {
            Directory.CreateDirectory(Root);
            File.Delete(MarkOf(set)); // Набор меняется — до конца скачивания он считается недоделанным.
            CheckRoom(set);
            long before = 0;
            foreach (var file in set.Files)
            {
                var offset = before;
                // The offset is copied per iteration so the lambda reports a running total across
                // all files.
                await FetchAsync(file, p => progress?.Report(new(file.Path, offset + p, set.DownloadSize)), cancel);
                before += file.Size;
            }
            var missing = set.Outputs.FirstOrDefault(o => !File.Exists(PathOf(o)));
            if (missing is not null)
            {
                throw new ServiceException("После загрузки нет файла " + missing + " — набор не годится. Сообщите разработчику.");
            }
            // The mark is written only after every file has been fetched and every output exists.
            // An interrupted run leaves the set not installed.
            await File.WriteAllTextAsync(MarkOf(set), set.Version.ToString(), cancel);
            TryDeleteDirectory(PathOf("_download"));
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>Папки на диске, в которые распаковываются файлы набора.</summary>
    private static IEnumerable<string> FoldersOf(AiSet set) => set.Outputs.Select(o => o.Split('/')[0]).Distinct();

    public void Delete(AiSet set)
    {
        try
        {
            File.Delete(MarkOf(set)); // первым: недоудалённый набор не считается установленным.
            foreach (var folder in FoldersOf(set).Select(PathOf).Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
            foreach (var file in set.Files.Where(f => f.Unzip is not null)
                .Select(f => PathOf("_download/" + f.Path) + ".part").Where(File.Exists))
            {
                File.Delete(file);
            }
            TryDeleteDirectory(PathOf("_download"));
            TryDeleteDirectory(Root); // если больше наборов нет
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Any file still held open makes the whole deletion fail with a message that tells the
            // user to restart.
            throw new ServiceException($"Набор «{set.Name}» сейчас занят — перезапустите программу и удалите ещё раз ({e.Message}).");
        }
    }

    /// <summary>
    /// Хватит ли места, иначе скачивание встаёт посреди набора — уже докачанное при этом не пропадает (.part остаются).
    /// Считается не объём набора, а сколько ещё осталось докачать: повторный вход не должен спрашивать лишний раз.
    /// </summary>
    private void CheckRoom(AiSet set)
    {
        // This is the remaining download plus room to unpack. Example: files total 10 GB, 4 GB are
        // already on disk, and one zipped file is 2 GB. That gives 10 − 4 + 2 × 3 = 12 GB, and the
        // check below adds 1 GB of headroom, so 13 GB is needed.
        var left = set.Files.Sum(f => f.Size) - SizeOnDisk(set)
            + set.Files.Where(f => f.Unzip is not null).Sum(f => f.Size * 3); // .part → файл целиком + запас на распаковку
        var drive = new DriveInfo(Path.GetPathRoot(Root)!);
        // If the drive reports not ready, the check is skipped and the download proceeds.
        if (drive.IsReady && drive.AvailableFreeSpace < left + BytesPerGb)
        {
            throw new ServiceException($"На диске {drive.Name.TrimEnd('\\')} свободно {PcCheckRules.Gb(drive.AvailableFreeSpace)}, а для набора «{set.Name}» нужно {PcCheckRules.Gb(left + BytesPerGb)} (с запасом). Освободите место и скачайте снова — уже скачанное не пропадёт.");
        }
    }

    private async Task FetchAsync(AiFile file, Action<long> progress, CancellationToken cancel)
    {
        var target = file.Unzip is null ? PathOf(file.Path) : PathOf("_download/" + file.Path);
        // Only plain files are reused. An archive is deleted after unpacking, so nothing is left
        // at its target to reuse.
        if (file.Unzip is null && File.Exists(target) && new FileInfo(target).Length == file.Size && await HashAsync(target, cancel) == file.Sha256)
        {
            progress(file.Size); // старый файл уже годится — повторно не качаем
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        // Свой сервер — первым, адрес из каталога — запасным.
        var urls = _mirror is null ? new[] { file.Url } : new[] { _mirror + "/" + file.MirrorPath, file.Url };
        // Each address gets one attempt. If a non-last address fails to download, the next one is
        // tried. If a hash check fails, the .part is deleted and the next address starts from
        // zero. If the last address fails either way, the error is thrown.
        for (var i = 0; ; i++)
        {
            var last = i == urls.Length - 1;
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A .part longer than the expected size cannot be a prefix of this file, so it is
            // discarded and the download starts over.
            if (have > file.Size)
            {
                File.Delete(part); // остаток от другого файла — в огонь
                have = 0;
            }
            try
            {
                // A .part of exactly the expected size skips the request and goes straight to the
                // hash check.
                if (have < file.Size)
                {
                    await DownloadPartAsync(urls[i], file, part, have, progress, cancel);
                }
            }
            catch (ServiceException) when (!last && !cancel.IsCancellationRequested)
            {
                continue; // следующий адрес; .part остаётся — там продолжение, не начало
            }
            progress(file.Size);
            if (await HashAsync(part, cancel) == file.Sha256)
            {
                break;
            }
            File.Delete(part); // битая сборка назад до места не дойдёт: .part — не то, что лежит по target
            if (last)
            {
                throw new ServiceException("Файл " + Path.GetFileName(file.Path) + " пришёл повреждённым — скачайте ещё раз.");
            }
        }
        if (file.Unzip is null)
        {
            // The old file is replaced only now, after the hash matched.
            File.Move(part, target, true);
            return;
        }
        using var zip = System.IO.Compression.ZipFile.OpenRead(part);
        // Zero-length entries are skipped, which covers directory entries and empty files.
        foreach (var entry in zip.Entries.Where(e => e.Length > 0))
        {
            // Unzip maps an entry name to a path under Root. A null result drops the entry.
            var inside = file.Unzip(entry.FullName);
            if (inside is null)
            {
                continue;
            }
            var dest = PathOf(inside);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, true);
        }
        // The archive must be closed before its .part can be deleted. The using declaration alone
        // would only close it at method exit, after the delete.
        zip.Dispose();
        File.Delete(part);
    }

    private async Task DownloadPartAsync(string url, AiFile file, string part, long have,
        Action<long> progress, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
        {
            request.Headers.Range = new RangeHeaderValue(have, null);
        }
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        }
        catch (HttpRequestException e) when (!cancel.IsCancellationRequested)
        {
            throw new ServiceException($"Не удалось скачать {Path.GetFileName(file.Path)}: нет связи ({e.Message}). Уже скачанное не пропадёт.");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new ServiceException($"Не удалось скачать {Path.GetFileName(file.Path)}: ответ {(int)response.StatusCode}. Попробуйте позже.");
            }
            // 206 — сервер продолжает с того же места; полный ответ — началось заново (FileMode.Create стирает «хвост»).
            var continuing = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            await using var output = new FileStream(part, continuing ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024, true);
            // Progress is counted from the start of the file, not the start of this request. This
            // keeps the reported total consistent after a resume.
            var done = continuing ? have : 0L;
            await using var input = await response.Content.ReadAsStreamAsync(cancel);
            var buffer = new byte[64 * 1024];
            var lastReport = 0L;
            try
            {
                for (int read; (read = await input.ReadAsync(buffer, cancel)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Progress is reported roughly once per megabyte, not on every 64 KB buffer.
                    if (done - lastReport > 1024 * 1024)
                    {
                        progress(done);
                        lastReport = done;
                    }
                }
            }
            catch (Exception e) when (e is IOException or HttpRequestException)
            {
                // A cancelled download surfaces as OperationCanceledException rather than as a
                // user-facing ServiceException.
                cancel.ThrowIfCancellationRequested();
                throw new ServiceException($"Загрузка {Path.GetFileName(file.Path)} прервалась ({e.Message}). Нажмите «Скачать» ещё раз — продолжится с того же места.");
            }
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancel)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancel));
    }

    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            // Only empty folders are removed, so other sets and unfinished downloads survive.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        catch (IOException) { }
    }
}

