using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Ai;

/// <summary>
/// Учит поиск работ прайса. Спрашивает ИИ, как о каждой работе говорят
/// клиенты и мастера, и кладёт эти фразы в выборы поиска. Дальше поиск
/// находит работу по таким словам сам, без ИИ.
///
/// Учит только работы без отметки, по нескольку за один вопрос. Сам
/// учит лишь в спокойное время и только если модель работает на этом ПК.
/// </summary>
public sealed class SearchTeacherService
{
    public const string Kind = "work-ai";
    private const int BatchSize = 6;    // по столько работ за один вопрос ИИ
    private const int MaxPhrases = 8;   // фраз на одну работу максимум
    private const string MarkPrefix = "#"; // отметка «ИИ уже учил эту работу»

    private readonly LanguageModelService _model;
    private readonly AiPromptService _prompts;
    private readonly SmartSearchService _search;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly WorkingHoursService _hours;
    private readonly IClock _clock;
    private readonly ILogger<SearchTeacherService> _log;

    private static readonly TimeSpan BeforeOpening = TimeSpan.FromHours(2);

    public SearchTeacherService(
        LanguageModelService model,
        AiPromptService prompts,
        SmartSearchService search,
        IDbContextFactory<AppDbContext> dbFactory,
        WorkingHoursService hours,
        IClock clock,
        ILogger<SearchTeacherService> log)
    {
        _model     = model;
        _prompts   = prompts;
        _search    = search;
        _dbFactory = dbFactory;
        _hours     = hours;
        _clock     = clock;
        _log       = log;
    }

    public const string DefaultInstruction =
        "Программа автосервиса ищет работы прайса по словам клиентов и мастеров. "
        + "Для каждой работы напиши 8 разных фраз, 2–5 слов, как люди говорят об этой работе: "
        + "что слышит или замечает клиент («скрипят тормоза», «тянет вправо»), "
        + "разговорное название («кондей», «сайленты»), короткая запись мастера "
        + "(«колодки пер», «масло+фильтр»). "
        + "Фразы не должны повторять друг друга и название работы. "
        + "Только то, что относится именно к этой работе.\n\n"
        + "Пример. Работа: Замена передних тормозных колодок.\n"
        + "Фразы: скрипят тормоза спереди; колодки пер; стёрлись колодки; "
        + "свистит при торможении; передние колодки менять; тормоза пищат; "
        + "плохо тормозит; колодки перед";

    /// <summary>
    /// Works are numbered from 1 in the prompt, matching the n - 1 lookup in Parse.
    /// </summary>
    public static LlmTask TaskFor(IReadOnlyList<string> works, string instruction) => new(
        Kind, instruction + "\n\nРаботы:\n" + string.Join("\n", works.Select((w, i) => $"{i + 1}. {w}")),
        Schema, MaxTokens: 1800)
    {
        Temperature   = 0.3,
        RepeatPenalty = 1.15,
    };

    /// <summary>Разбирает ответ: фразы по номерам работ. Номер вне списка
    /// пропускается.</summary>
    public static Dictionary<int, List<string>> Parse(string answer, IReadOnlyList<string> works)
    {
        var result = new Dictionary<int, List<string>>();
        // A bad answer never throws out of here. A non-integer n or a non-string phrase stops
        // parsing at that node. Works read before it are kept, and the rest get only a mark.
        try
        {
            var doc = JsonNode.Parse(answer);
            var items = doc?["works"]?.AsArray() ?? new JsonArray();
            foreach (var item in items)
            {
                var n = item?["n"]?.GetValue<int>();
                if (n is null || n < 1 || n > works.Count) continue;
                var name = SmartSearchService.Key(works[n.Value - 1]);

                // The dictionary index is the zero-based position in works. If the answer repeats
                // an n, the later entry replaces the earlier one. Phrases are kept if they are 3
                // to 60 characters long and differ from the work name by key. Duplicates by key
                // are dropped, and at most MaxPhrases are kept.
                result[n.Value - 1] = (item!["phrases"]?.AsArray() ?? new JsonArray())
                    .Select(p => p?.GetValue<string>()?.Trim() ?? "")
                    .Where(p => p.Length is >= 3 and <= 60 && SmartSearchService.Key(p) != name)
                    .DistinctBy(SmartSearchService.Key)
                    .Take(MaxPhrases)
                    .ToList();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
        return result;
    }

    /// <summary>Отметка «ИИ уже учил эту работу»: хранится среди выборов
    /// поиска.</summary>
    private static string Mark(string name) => MarkPrefix + SmartSearchService.Key(name);

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>Сколько работ выучено, сколько всего и идёт ли учёба.</summary>
    public async Task<TeachState> StateAsync()
    {
        var (works, marks) = await LoadAsync();
        return new TeachState(
            works.Count(w => marks.Contains((w.Id, Mark(w.Name)))),
            works.Count,
            IsRunning);
    }

    /// <summary>Все работы прайса и какие из них уже помечены как выученные.</summary>
    private async Task<(List<(int Id, string Name)> Works, HashSet<(int Id, string Key)> Marks)> LoadAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var works = await db.Works.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.Id)
            .Select(w => new { w.Id, w.Name }).ToListAsync();
        var marks = await db.SearchChoices.AsNoTracking()
            .Where(c => c.Kind == Kind && c.Query.StartsWith(MarkPrefix))
            .Select(c => new { c.ItemId, c.Query })
            .ToListAsync();
        return (works.Select(w => (w.Id, w.Name)).ToList(),
            marks.Select(c => (c.ItemId, c.Query)).ToHashSet());
    }

    /// <summary>
    /// Учит сейчас, по кнопке: все непомеченные работы, не дожидаясь
    /// спокойного времени. Останавливается через <see cref="Stop"/>.
    /// </summary>
    public async Task TeachNowAsync()
    {
        using var cancel = new CancellationTokenSource();
        _button = cancel;
        try { await RunAsync(() => Task.FromResult(true), cancel.Token); }
        finally { _button = null; }
    }

    private CancellationTokenSource? _button;

    /// <summary>Останавливает учёбу, начатую по кнопке.</summary>
    public void Stop() => _button?.Cancel();

    /// <summary>
    /// Главный цикл учителя: раз в 10 минут проверяет, что модель работает
    /// на этом ПК и время спокойное, и тогда учит непомеченные работы.
    /// </summary>
    public async Task KeepTeachingAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first check happens ten minutes after start.
                // Cancellation during the delay ends the loop.
                await Task.Delay(TimeSpan.FromMinutes(10), stop);
                // The quiet check runs only when the model is on this PC.
                var mine = await IsThisPcAsync() && await IsQuietAsync();
                if (!mine) continue;

                await RunAsync(IsQuietAsync, stop);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Other errors are logged, and the loop tries again after the next delay.
                _log.LogWarning(ex, "The search was not taught");
            }
        }
    }

    /// <summary>Модель работает на этом ПК (или машина не указана).</summary>
    private async Task<bool> IsThisPcAsync()
    {
        var state = await _model.StateAsync();
        // A null Machine means any PC counts as this one.
        return state.Place == LlmPlace.Here && (state.Machine is null || state.Machine == _model.ThisPcName);
    }

    private async Task<bool> IsQuietAsync()
    {
        var now = _clock.Now;
        var hours = (await _hours.GetAsync()).For(now.Date);
        // Quiet means a day off, after closing, or earlier than BeforeOpening before opening. With
        // opening at 9:00, quiet starts after closing and lasts until 7:00.
        return !hours.IsWorking || now.TimeOfDay > hours.Close || now.TimeOfDay < hours.Open - BeforeOpening;
    }

    private int _running;

    /// <summary>
    /// Учит по пачке работ, пока не отменено и можно продолжать. Одновременно
    /// идёт только один проход: повторный вызов сразу выходит.
    /// </summary>
    private async Task RunAsync(Func<Task<bool>> mayGo, CancellationToken cancel)
    {
        // The exchange lets only one pass run at a time. A second caller returns here, before the
        // try, so it never clears the flag that belongs to the pass already running.
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            // mayGo is checked before each batch. The background loop passes IsQuietAsync, so it
            // stops between batches once working time nears. The button passes a check that always
            // allows.
            while (!cancel.IsCancellationRequested && await mayGo())
            {
                var (works, marks) = await LoadAsync();
                // Marks are matched by id and the key of the current name. A renamed work
                // therefore counts as untaught and is taught again.
                var todo = works.Where(w => !marks.Contains((w.Id, Mark(w.Name)))).Take(BatchSize).ToList();
                if (todo.Count == 0) return;

                await TeachAsync(todo, cancel);
            }
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private async Task TeachAsync(List<(int Id, string Name)> works, CancellationToken cancel)
    {
        var names = works.Select(w => w.Name).ToList();
        var answer = await _model.AskAsync(TaskFor(names, await _prompts.TextAsync("phrases")), cancel);
        var phrases = Parse(answer, names);

        var now = _clock.Now;
        var ids = works.Select(w => w.Id).ToList();

        await using var db = await _dbFactory.CreateDbContextAsync(cancel);
        db.AuditEnabled = false;

        // Прежние фразы ИИ для этих работ убираем.
        await db.SearchChoices.Where(c => c.Kind == Kind && ids.Contains(c.ItemId))
            .ExecuteDeleteAsync(cancel);

        // The delete above runs at once, not inside SaveChangesAsync. It also removes the old
        // marks of these works. If saving then fails, the works are left without a mark and are
        // picked up again by the next pass.
        var added = new List<string>();
        for (var i = 0; i < works.Count; i++)
        {
            // Отметку кладём первой: даже если фразы пустые, второй раз
            // эту работу учить не будут.
            db.SearchChoices.Add(new SearchChoice
            {
                Kind     = Kind,
                Query    = Mark(works[i].Name),
                ItemId   = works[i].Id,
                Count    = 1,
                LastUsed = now,
            });
            foreach (var p in phrases.GetValueOrDefault(i) ?? [])
            {
                var key = SmartSearchService.Key(p);
                // The key can be shorter than the trimmed phrase that Parse accepted, so length is
                // checked again. A key starting with the prefix would read as a mark, so it is
                // skipped.
                if (key.Length < 3 || key.StartsWith(MarkPrefix)) continue;
                db.SearchChoices.Add(new SearchChoice
                {
                    Kind     = Kind,
                    Query    = key,
                    ItemId   = works[i].Id,
                    Count    = 1,
                    LastUsed = now,
                });
                added.Add(key);
            }
        }
        // All marks and phrases of the batch are saved in one call. The added phrases go to the
        // search only after this save succeeds.
        await db.SaveChangesAsync(cancel);

        _log.LogInformation(
            "The search is taught on {Works} works: {Phrases} phrases",
            works.Count, added.Count);

        // Новые фразы передаются поиску для подготовки.
        await _search.PreparePhrasesAsync(added, cancel);
    }

    private static readonly string Schema = LlmTask.SchemaText(new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["works"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["n"]       = new JsonObject { ["type"] = "integer", ["description"] = "номер работы" },
                        ["phrases"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                    },
                    ["required"] = new JsonArray("n", "phrases"),
                },
            },
        },
        ["required"] = new JsonArray("works"),
    });
}
