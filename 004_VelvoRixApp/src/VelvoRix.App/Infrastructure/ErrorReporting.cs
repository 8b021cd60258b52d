using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Errors;
using VelvoRix.Services.Updates;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Отчёты об ошибках на сервер. Пользователь видит сообщение об ошибке и решает,
/// отправить ли отчёт; отчёты копятся в очереди и уходят в фоне.
/// </summary>
public static class ErrorReporting
{
    /// <summary>
    /// A repeat of the same error within ten minutes reuses the earlier answer instead of asking
    /// again.
    /// </summary>
    private static readonly TimeSpan AskAgainAfter = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SendEvery = TimeSpan.FromMinutes(30);
    private static readonly ErrorReportSender Sender = new();

    /// <summary>Ответы пользователя по отпечатку ошибки: повторная ошибка какое-то время не спрашивается.</summary>
    private static readonly Dictionary<string, (bool Send, DateTime At)> Answers = new();

    private static ErrorReportQueue? _queue;
    /// <summary>
    /// Until Start and LearnAsync fill it in, reports carry no install number or channel and assume
    /// a local sqlite base.
    /// </summary>
    private static ErrorContext _context =
        new(AppUpdater.CurrentVersion, null, null, "sqlite");

    public static void Start(AppPaths paths, CancellationToken stopping)
    {
        _queue = ErrorReportQueue.For(paths);
        // The install number comes from a file here, because the database is not connected yet.
        // LearnAsync replaces it later.
        _context = _context with { Install = ReadInstall(paths),
            Database = paths.IsServerBase ? "postgres" : "sqlite" };
        // The first send happens at once. After that one runs every 30 minutes, and cancelling the
        // delay ends the loop.
        _ = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                await SendPendingAsync();
                try { await Task.Delay(SendEvery, stopping); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>Номер установки и канал появляются после подключения к базе.</summary>
    public static async Task LearnAsync(IServiceProvider services)
    {
        try
        {
            var install = (await services.GetRequiredService<CheckInService>().GetAsync()).Install;
            var channel = await services.GetRequiredService<SettingsService>()
                .GetAsync("Update.Channel") == "test"
                ? "test" : "main";
            _context = _context with { Install = install, Channel = channel };
        }
        catch (Exception error) // База могла ответить отказом.
        {
            Log.Warning(error, "The number of the installation for the error reports is not known");
        }
    }

    /// <summary>
    /// Ошибка программы, а не отказ службы, отмена или отказ сериализации базы:
    /// такие идут с понятным текстом, отчёт о них не нужен.
    /// </summary>
    public static bool IsUnexpected(Exception error) =>
        error is not (ServiceException or OperationCanceledException)
        && !AppDbContext.IsSerializationFailure(error);

    /// <summary>
    /// Ошибка фоновой работы, о которой стоит сообщать: не отказ связи, сети,
    /// ввода-вывода, службы и не отмена, ни у самой ошибки, ни у вложенных в неё.
    /// </summary>
    public static bool IsUnexpectedInBackground(Exception error)
    {
        if (!IsUnexpected(error))
            return false;
        // This walks the whole InnerException chain. An AggregateException counts as expected only
        // when every error inside it is expected, checked recursively.
        for (var inner = error; inner is not null; inner = inner.InnerException)
        {
            if (inner is HttpRequestException or SocketException or IOException
                or TimeoutException or ServiceException or OperationCanceledException)
                return false;
            if (inner is AggregateException aggregate
                && aggregate.InnerExceptions.All(i => !IsUnexpectedInBackground(i)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Предлагает сообщить об ошибке. <paramref name="lead"/> — обычное сообщение
    /// пользователю, оно показывается и без отчёта. <paramref name="closing"/> — ошибка
    /// всплыла при закрытии окна, отчёт попробует уйти до его закрытия.
    /// </summary>
    public static void Offer(Exception error, string kind, string lead, bool closing = false)
    {
        var report = Build(error, kind);
        var queue = _queue;
        // If Start was never called or the report could not be built, the user still gets the
        // plain message.
        if (queue is null || report is null)
        {
            Dialogs.Error(lead);
            return;
        }
        bool send;
        // Within AskAgainAfter of an answer for this fingerprint, only the plain message is shown
        // and the earlier choice is reused.
        if (Answers.TryGetValue(report.Fingerprint, out var answered)
            && DateTime.UtcNow - answered.At < AskAgainAfter)
        {
            Dialogs.Error(lead);
            send = answered.Send;
        }
        else
        {
            send = ErrorReportDialog.Ask(lead, report, kind == "background");
            Answers[report.Fingerprint] = (send, DateTime.UtcNow);
        }
        Log.Information("Error report {Id} ({Type}): {Answer}", report.Id, report.Type,
            send ? "send" : "not sent");
        if (!send)
            return;
        queue.Add(report);
        if (closing)
            Task.Run(SendPendingAsync).Wait(TimeSpan.FromSeconds(5));
        else
            _ = Task.Run(SendPendingAsync);
    }

    /// <summary>
    /// Программа закрывается из-за ошибки: отчёт откладывается до следующего запуска,
    /// там пользователь решит, отправлять ли его.
    /// </summary>
    public static void Hold(Exception error)
    {
        // This runs while the program is already failing, so any error here is only logged.
        try
        {
            var report = Build(error, "crash");
            if (report is not null)
                _queue?.Hold(report);
        }
        catch (Exception holding)
        {
            Log.Warning(holding, "The error report is not held");
        }
    }

    /// <summary>
    /// При запуске: отчёты, отложенные при неожиданном закрытии. Отчёт уходит
    /// только по решению пользователя.
    /// </summary>
    public static void AskHeld()
    {
        var queue = _queue;
        if (queue is null)
            return;
        var sent = false;
        // Only the first three held reports are offered.
        foreach (var report in queue.TakeHeld().Take(3))
            if (ErrorReportDialog.Ask($"В прошлый раз ({report.Last.ToLocalTime():dd.MM.yyyy HH:mm}) "
                + $"программа закрылась из-за ошибки:\n{report.Message}", report, false))
            {
                queue.Add(report);
                sent = true;
            }
        // One background send covers every report the user accepted.
        if (sent)
            _ = Task.Run(SendPendingAsync);
    }

    private static ErrorReport? Build(Exception error, string kind)
    {
        // A report that cannot be built yields null, so callers fall back to the plain message.
        try { return ErrorReport.From(error, kind, _context, DateTimeOffset.UtcNow); }
        catch (Exception building)
        {
            Log.Warning(building, "The error report is not made");
            return null;
        }
    }

    /// <summary>
    /// This never throws, because it runs from tasks nobody awaits.
    /// </summary>
    private static async Task SendPendingAsync()
    {
        try
        {
            var queue = _queue;
            if (queue is null)
                return;
            var sent = await queue.SendAsync(Sender.SendAsync);
            if (sent > 0)
                Log.Information("Error reports sent: {Count}", sent);
        }
        catch (Exception error) { Log.Warning(error, "Error reports are not sent"); }
    }

    /// <summary>Номер установки из опорного файла каталога данных, без базы.</summary>
    private static string? ReadInstall(AppPaths paths)
    {
        try
        {
            var probe = Path.Combine(paths.DataDir, "this-pc.json");
            if (!File.Exists(probe))
                return null;
            using var json = JsonDocument.Parse(File.ReadAllBytes(probe));
            // Only a string value counts. A missing file, unreadable file or broken JSON all give
            // null.
            return json.RootElement.TryGetProperty("Update.InstallId", out var id)
                && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
