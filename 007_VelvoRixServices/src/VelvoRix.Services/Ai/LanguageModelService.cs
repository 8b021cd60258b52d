using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Ai;

/// <summary>
/// The language model, one copy for the whole office.
///
/// If the model is installed on this computer, questions are answered here.
/// Otherwise, with the database on a server, a question goes into the database
/// as a task. The computer chosen for the model (setting Ai.Machine) takes it,
/// answers and writes the answer back.
///
/// That computer sends a pulse every 30 seconds. If it is silent for more than
/// three minutes, it counts as offline. A task gets at most 10 minutes. Answers
/// are reused by key and kept for a week.
/// </summary>
public sealed class LanguageModelService
{
    /// <summary>The pulse and the check.</summary>
    public static readonly TimeSpan Beat = TimeSpan.FromSeconds(30);

    /// <summary>No pulse for that long — the computer is off.</summary>
    public static readonly TimeSpan Silence = TimeSpan.FromMinutes(3);

    /// <summary>The longest a question waits for its answer.</summary>
    public static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(10);

    /// <summary>How long tasks and answers are kept.</summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(7);

    private readonly ILlmEngine _engine;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SettingsService _settings;
    private readonly AppPaths _paths;
    private readonly ThisPc _pc;
    private readonly IClock _clock;
    private readonly ILogger<LanguageModelService> _log;

    public LanguageModelService(
        ILlmEngine engine,
        IDbContextFactory<AppDbContext> dbFactory,
        SettingsService settings,
        AppPaths paths,
        ThisPc pc,
        IClock clock,
        ILogger<LanguageModelService> log)
    {
        _engine = engine;
        _dbFactory = dbFactory;
        _settings = settings;
        _paths = paths;
        _pc = pc;
        _clock = clock;
        _log = log;
        // Defaults: askers poll every second and the machine checks the queue every two seconds.
        PollEvery = TimeSpan.FromSeconds(1);
        QueueEvery = TimeSpan.FromSeconds(2);
    }

    /// <summary>Shorter in tests.</summary>
    internal TimeSpan PollEvery { get; set; }
    internal TimeSpan QueueEvery { get; set; }

    public string ThisPcName => _pc.Name;

    /// <summary>Where the model works, and whether that computer is on line.</summary>
    public async Task<LlmState> StateAsync()
    {
        // Ai.Machine is read only when the database is on a server; with a local base, machine
        // stays null.
        var machine = _paths.IsServerBase ? await _settings.GetAsync("Ai.Machine") : null;
        machine = string.IsNullOrWhiteSpace(machine) ? null : machine;

        if (_engine.IsInstalled)
        {
            // An installed engine answers here even when Ai.Machine names another computer.
            return new LlmState(LlmPlace.Here, machine, null, true);
        }
        if (machine is null)
        {
            return new LlmState(LlmPlace.None, null, null, false);
        }

        var seen = await SeenAsync();
        // A missing or unreadable pulse gives null, which counts as offline. With a last pulse
        // 2:59 ago the machine is online; at 3:00 it is not.
        var online = seen is { } last && _clock.Now - last < Silence;
        return new LlmState(LlmPlace.Machine, machine, seen, online);
    }

    public async Task<bool> IsThisMachineAsync()
    {
        return _paths.IsServerBase
            && _engine.IsInstalled
            && await _settings.GetAsync("Ai.Machine") == _pc.Name;
    }

    /// <summary>Marks or unmarks this computer as the one that answers for the others.</summary>
    public async Task SetThisMachineAsync(bool on)
    {
        if (on)
        {
            if (!_paths.IsServerBase)
            {
                throw new ServiceException(
                    "Считать для остальных нужно, только когда компьютеров несколько (база на сервере).");
            }

            if (!_engine.IsInstalled)
            {
                throw new ServiceException("Сначала скачайте на этот компьютер «Языковую модель».");
            }

            await _settings.SetAsync("Ai.Machine", _pc.Name);
            // Pulsing now lets the others see this computer online at once, without waiting for
            // ServeAsync.
            await BeatAsync();

            _log.LogInformation("This PC is the PC of the model now");
        }
        else if (await _settings.GetAsync("Ai.Machine") == _pc.Name)
        {
            // Cleared only when this computer is the one named, so unmarking here never removes
            // another computer's choice.
            await _settings.SetAsync("Ai.Machine", null);
            _log.LogInformation("This PC is no longer the PC of the model");
        }
    }

    /// <summary>
    /// The one function of the whole model: a question by key.
    /// Underneath — on this computer, task in the database, or kept — nobody
    /// who asked cares which.
    /// </summary>
    public async Task<string> AskAsync(LlmTask task, CancellationToken cancel = default)
    {
        var key = task.Key;
        // Kept answers are checked before the state, so a repeated key is answered even while the
        // machine is offline.
        var kept = await KeptAsync(key);
        if (kept is not null)
        {
            return kept;
        }

        var state = await StateAsync();
        switch (state.Place)
        {
            case LlmPlace.Here:
                var answer = await _engine.CompleteAsync(task, cancel);
                // Stored as a finished task so other computers asking the same key reuse this
                // answer.
                await KeepAsync(task, key, answer);
                return answer;

            case LlmPlace.Machine when state.Online:
                return await ByMachineAsync(task, key, cancel);

            case LlmPlace.Machine:
                throw new ServiceException(OfflineText(state));

            default:
                throw new ServiceException(
                    "Языковая модель не скачана на этом компьютере, и не отмечен компьютер, "
                    + "который считает её для остальных (Настройки → «Дополнения» → «ИИ-помощник»).");
        }
    }

    public static string OfflineText(LlmState state) =>
        $"Компьютер «{state.Machine}», где работает языковая модель, не на связи"
        + (state.SeenAt is { } seen ? $" с {seen:dd.MM HH:mm}" : "")
        + ": он выключен или на нём закрыта программа.";

    /// <summary>
    /// The computer with the model, while work is open: a pulse and then tasks,
    /// one at a time. On stop, an unfinished task goes back to waiting.
    /// </summary>
    public async Task ServeAsync(CancellationToken stop)
    {
        var pulse = Stopwatch.StartNew();
        var tidy = Stopwatch.StartNew();
        var first = true;

        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Resetting first means that as soon as this computer becomes the machine again,
                // its first round pulses and sweeps at once.
                if (!await IsThisMachineAsync())
                {
                    first = true;
                    await Task.Delay(Beat, stop);
                    continue;
                }

                // Пульс не реже своих 30 секунд и уборка раз в час; первый проход делает и то, и другое.
                if (first || pulse.Elapsed >= Beat)
                {
                    await BeatAsync();
                    pulse.Restart();
                }
                if (first || tidy.Elapsed >= TimeSpan.FromHours(1))
                {
                    await SweepAsync();
                    tidy.Restart();
                }
                first = false;

                var job = await TakeAsync();
                if (job is not null)
                {
                    // An answer can take longer than Silence, so the pulse keeps going on its own
                    // while AnswerAsync runs; otherwise askers would see the machine as offline
                    // and cancel.
                    using var answering = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    var beating = PulseWhileAsync(answering.Token);
                    try
                    {
                        // The answer gets stop, not the linked token, so ending the pulse never
                        // interrupts the answer.
                        await AnswerAsync(job, stop);
                    }
                    finally
                    {
                        // The pulse is ended and awaited even when answering throws, so no pulse
                        // loop outlives its task.
                        answering.Cancel();
                        await beating;
                    }
                }
                else
                {
                    await Task.Delay(QueueEvery, stop);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Only a cancel from stop ends the loop; any other cancellation is logged as a
                // failed round and retried after a Beat.
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "The PC of the model: a round failed");
                try
                {
                    // After a failed round, a full Beat passes before the next try. A stop during
                    // that wait ends the loop.
                    await Task.Delay(Beat, stop);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The next waiting task, taken atomically: two takers can't get the same
    /// one; the one that loses gets nothing this time.
    /// </summary>
    internal async Task<AiJob?> TakeAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var next = await db.AiJobs.AsNoTracking()
            .Where(j => j.State == AiJobState.Waiting)
            .OrderBy(j => j.Id)
            .Select(j => j.Id)
            .FirstOrDefaultAsync();
        // FirstOrDefault on an int gives 0 when nothing waits, so an id of 0 is read as an empty
        // queue.
        if (next == 0)
        {
            return null;
        }

        var now = _clock.Now;

        // State == Waiting in the filter makes the update the real claim. If another taker changed
        // the row after the read, zero rows match.
        var rows = await db.AiJobs
            .Where(j => j.Id == next && j.State == AiJobState.Waiting)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.State, AiJobState.Working)
                .SetProperty(j => j.StartedAt, now)
                .SetProperty(j => j.AnsweredBy, _pc.Name));
        if (rows != 1)
        {
            return null; // задачу взяли между одним запросом и другим
        }

        // Из базы ещё раз — уже с новым состоянием.
        return await db.AiJobs.AsNoTracking().FirstAsync(j => j.Id == next);
    }

    private async Task AnswerAsync(AiJob job, CancellationToken stop)
    {
        string? answer = null;
        string? error = null;

        try
        {
            var task = JsonSerializer.Deserialize<LlmTask>(job.Request)
                       ?? throw new ServiceException("Задача пустая.");
            answer = await _engine.CompleteAsync(task, stop);
        }
        catch (ServiceException ex)
        {
            error = ex.Message;
        }
        catch (JsonException)
        {
            error = "Задача записана не по форме — обновите программу на всех компьютерах.";
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Stopped at shutdown: the task goes back to waiting instead of hanging in work.
            await using var back = await _dbFactory.CreateDbContextAsync();
            await back.AiJobs.Where(j => j.Id == job.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(j => j.State, AiJobState.Waiting));
            // The reset runs without a token, so it still completes after stop. Rethrowing lets
            // ServeAsync leave its loop.
            throw;
        }

        // Reached only with an answer or a known error. Other exceptions go up to ServeAsync and
        // leave the task Working until SweepAsync fails it.
        var now = _clock.Now;

        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.AiJobs.Where(j => j.Id == job.Id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.State, error is null ? AiJobState.Done : AiJobState.Failed)
                .SetProperty(j => j.Answer, answer)
                .SetProperty(j => j.Error, error)
                .SetProperty(j => j.FinishedAt, now));

        _log.LogInformation("The PC of the model answered {Kind} of {Pc}: {State}",
            job.Kind, job.AskedBy, error is null ? "done" : error);
    }

    private async Task<string> ByMachineAsync(LlmTask task, string key, CancellationToken cancel)
    {
        int id;
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // One key — one task: the same question already waiting or in work is joined, not asked again.
            var existing = await db.AiJobs.AsNoTracking()
                .Where(j => j.Key == key
                            && (j.State == AiJobState.Waiting || j.State == AiJobState.Working))
                .Select(j => (int?)j.Id)
                .FirstOrDefaultAsync();

            if (existing is { } found)
            {
                id = found;
            }
            else
            {
                var job = new AiJob
                {
                    Kind = task.Kind,
                    Key = key,
                    Request = JsonSerializer.Serialize(task),
                    State = AiJobState.Waiting,
                    AskedBy = _pc.Name,
                    CreatedAt = _clock.Now,
                };
                db.AiJobs.Add(job);
                // SaveChangesAsync fills in job.Id, which the polling below uses.
                await db.SaveChangesAsync(cancel);
                id = job.Id;
            }
        }

        // Timed from this asker's own start, so joining an older task still gives a full
        // LongestWait.
        var waited = Stopwatch.StartNew();

        while (true)
        {
            try
            {
                await Task.Delay(PollEvery, cancel);
            }
            catch (OperationCanceledException)
            {
                await CancelAsync(id); // a task already in work is left to finish
                throw;
            }

            await using var db = await _dbFactory.CreateDbContextAsync();
            var job = await db.AiJobs.AsNoTracking()
                .FirstOrDefaultAsync(j => j.Id == id, CancellationToken.None);

            switch (job?.State)
            {
                case AiJobState.Done:
                    // A finished task with no stored answer gives an empty string.
                    return job.Answer ?? "";
                case AiJobState.Failed:
                    throw new ServiceException(job.Error ?? "Компьютер с языковой моделью не смог ответить.");
                case AiJobState.Cancelled:
                // A row that is gone, for example deleted by SweepAsync, is treated like a
                // cancelled task.
                case null:
                    throw new ServiceException("Задачу для компьютера с языковой моделью отменили — попробуйте ещё раз.");
            }

            if (waited.Elapsed > LongestWait)
            {
                await CancelAsync(id);
                throw new ServiceException(
                    "Компьютер с языковой моделью не ответил за 10 минут — у него много задач "
                    + "или программа на нём зависла. Попробуйте позже.");
            }

            // When no one took it and the pulse fell silent — no point in asking further.
            if (job.State == AiJobState.Waiting && waited.Elapsed > Silence)
            {
                var state = await StateAsync();
                if (state is { Online: false })
                {
                    await CancelAsync(id);
                    throw new ServiceException(OfflineText(state));
                }
            }
        }
    }

    /// <summary>Only while it's still waiting: a task already in work is left to finish, its answer is kept.</summary>
    private async Task CancelAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.AiJobs.Where(j => j.Id == id && j.State == AiJobState.Waiting)
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.State, AiJobState.Cancelled));
    }

    private async Task<string?> KeptAsync(string key)
    {
        // Only finished answers count.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // When a key has several finished answers, the newest by Id wins.
        var last = await db.AiJobs.AsNoTracking()
            .Where(j => j.Key == key && j.State == AiJobState.Done)
            .OrderByDescending(j => j.Id)
            .Select(j => j.Answer)
            .FirstOrDefaultAsync();

        return last;
    }

    private async Task KeepAsync(LlmTask task, string key, string answer)
    {
        try
        {
            var now = _clock.Now;
            await using var db = await _dbFactory.CreateDbContextAsync();
            db.AiJobs.Add(new AiJob
            {
                Kind = task.Kind,
                Key = key,
                Request = JsonSerializer.Serialize(task),
                Answer = answer,
                State = AiJobState.Done,
                AskedBy = _pc.Name,
                AnsweredBy = _pc.Name,
                CreatedAt = now,
                StartedAt = now,
                FinishedAt = now,
            });
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex)
        {
            // The answer is already there; failing to keep it must not interrupt the work.
            _log.LogWarning(ex, "The answer of the language model is not kept");
        }
    }

    /// <summary>
    /// The "o" format round-trips, so SeenAsync parses it the same way whatever the culture of
    /// either computer.
    /// </summary>
    private Task BeatAsync() =>
        _settings.SetAsync("Ai.MachineSeen", _clock.Now.ToString("o", CultureInfo.InvariantCulture));

    private async Task PulseWhileAsync(CancellationToken done)
    {
        while (!done.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Beat, done);
                await BeatAsync();
            }
            catch (OperationCanceledException) when (done.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "The PC of the model: a pulse failed");
            }
        }
    }

    private async Task<DateTime?> SeenAsync() =>
        DateTime.TryParse(await _settings.GetAsync("Ai.MachineSeen"), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var at)
            ? at
            : null;

    private async Task SweepAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now = _clock.Now;
        var old = now - Keep;
        // Deletion goes by CreatedAt, so kept answers are reused for at most Keep (7 days) after
        // they were made.
        await db.AiJobs.Where(j => j.CreatedAt < old)
            .ExecuteDeleteAsync();

        // Tasks nobody picked up are canceled; this computer's own tasks stuck in work are failed.
        await db.AiJobs.Where(j => j.State == AiJobState.Waiting
                                   && j.CreatedAt < now - LongestWait - TimeSpan.FromMinutes(5))
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.State, AiJobState.Cancelled));

        // Only this computer's own tasks are failed, since another computer may still be answering
        // its own. A Working task belongs to its answerer from TakeAsync on.
        await db.AiJobs.Where(j => j.State == AiJobState.Working
                                   && j.AnsweredBy == _pc.Name
                                   && j.StartedAt < now - LongestWait)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.State, AiJobState.Failed)
                .SetProperty(j => j.Error, "Компьютер с языковой моделью прервал задачу."));
    }
}
