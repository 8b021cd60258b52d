namespace VelvoRix.Services.Errors;

/// <summary>
/// Отчёты об ошибках на диске, в папке данных: ждущие отправки и отложенные до следующего запуска
/// (программа закрылась из-за ошибки — отправлять ли, решит пользователь). Одна и та же ошибка —
/// один файл по её отпечатку: повтор складывается с ним (<see cref="ErrorReport.Repeated"/>).
/// </summary>
public sealed class ErrorReportQueue(string folder)
{
    /// <summary>
    /// Serialises file access within this instance only. Other instances on the same folder are not
    /// covered.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// A subfolder of the send folder. Read does not look into subfolders, so held reports are
    /// never sent.
    /// </summary>
    private string HeldFolder => Path.Combine(folder, "held");

    public static ErrorReportQueue For(AppPaths paths) => new(Path.Combine(paths.DataDir, "error-reports"));

    /// <summary>В очередь на отправку.</summary>
    public void Add(ErrorReport report) => Put(folder, report);

    /// <summary>Отложить до следующего запуска.</summary>
    public void Hold(ErrorReport report) => Put(HeldFolder, report);

    /// <summary>Отложенные отчёты, самые свежие первыми; с диска они уходят.</summary>
    public IReadOnlyList<ErrorReport> TakeHeld()
    {
        lock (_lock)
        {
            var held = Read(HeldFolder);
            // Deleted under the lock, so two callers never receive the same held report.
            foreach (var (file, _) in held) File.Delete(file);
            return [.. held.Select(h => h.Report).OrderByDescending(r => r.Last)];
        }
    }

    /// <summary>
    /// Отправляет ждущие отчёты по одному. Принятый или отвергнутый сервером убирается с диска;
    /// без связи отправка останавливается до следующего раза. Возвращает, сколько принято.
    /// </summary>
    public async Task<int> SendAsync(Func<ErrorReport, CancellationToken, Task<SendOutcome>> send, CancellationToken cancel = default)
    {
        List<(string File, ErrorReport Report)> pending;
        // Only the listing is taken under the lock. Sending runs outside it, so a slow network
        // never blocks Put.
        lock (_lock) pending = Read(folder);
        var sent = 0;
        foreach (var (file, report) in pending)
        {
            var outcome = await send(report, cancel);
            // The first undelivered report stops the loop, and it and the rest stay on disk.
            if (outcome == SendOutcome.Undelivered) break;
            // Rejected reports are deleted too but are not counted as sent.
            lock (_lock) File.Delete(file);
            if (outcome == SendOutcome.Delivered) sent++;
        }
        return sent;
    }

    private void Put(string where, ErrorReport report)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(where);
            var file = Path.Combine(where, report.Fingerprint + ".json");
            // An existing file that cannot be read is simply overwritten by the new report.
            if (File.Exists(file) && ErrorReport.FromJson(File.ReadAllBytes(file)) is { } before)
                report = before.Repeated(report);
            File.WriteAllBytes(file, report.ToJson());
        }
    }

    /// <summary>
    /// Files that fail to parse are skipped and left on disk.
    /// </summary>
    private static List<(string File, ErrorReport Report)> Read(string where) =>
        !Directory.Exists(where) ? [] :
        [.. Directory.GetFiles(where, "*.json")
            .Select(f => (File: f, Report: ErrorReport.FromJson(File.ReadAllBytes(f))))
            .Where(r => r.Report is not null)
            .Select(r => (r.File, r.Report!))];
}
