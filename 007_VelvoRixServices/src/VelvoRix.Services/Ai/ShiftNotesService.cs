using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Ai;

/// <summary>
/// Разбор заметок при передаче смены на отдельные дела: одно дело — одна машина или один клиент.
/// Языковая модель только раскладывает то, что сказано, по делам
/// (<see cref="LlmTask"/>), а машины подбираются по открытым нарядам.
/// </summary>
public sealed class ShiftNotesService(
    LanguageModelService model, IDbContextFactory<AppDbContext> dbFactory, ILogger<ShiftNotesService> log)
{
    public const string Kind = "shift-notes";

    /// <summary>Сколько символов заметки уходит в задание модели.</summary>
    internal const int MaxChars = 2000;

    // Пустые поля в JSON не пишем.
    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// JSON-схема ответа модели на задание <see cref="TaskFor"/>.
    /// </summary>
    internal static readonly string Schema = LlmTask.SchemaText(new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["items"] = new JsonObject
            {
                ["type"] = "array",
                ["maxItems"] = 10,
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["who"] = new JsonObject { ["type"] = "string", ["description"] = "о какой машине или каком клиенте дело — слово из диктовки; не «мастер»" },
                        ["action"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("выдать", "ждём_запчасти", "перезвонить", "другое"),
                            ["description"] = "выдать — отдать машину клиенту; ждём_запчасти — машина ждёт запчасти; перезвонить — позвонить клиенту" },
                        ["details"] = new JsonObject { ["type"] = "string" },
                    },
                    ["required"] = new JsonArray("who", "action", "details"),
                },
            },
        },
        ["required"] = new JsonArray("items"),
    });

    /// <summary>
    /// Окончания падежей русских слов — чтобы разные падежи одной фамилии
    /// считались одной фамилией.
    /// </summary>
    private static readonly string[] CaseEndings =
        ["ому", "ему", "ой", "ей", "ом", "ем", "ым", "им", "ою", "ею", "у", "ю", "а", "я", "е", "ы", "и", "ь", "й"];

    /// <summary>
    /// Слова, которые ничего не говорят о конкретной машине, — чтобы «машину клиенту»
    /// не зацепилась за какую-нибудь «Машину… Машина».
    /// </summary>
    private static readonly HashSet<string> Generic =
        ["клиент", "клиенту", "клиента", "клиентом", "клиентка", "машина", "машину", "машины", "машиной",
         "авто", "автомобиль", "мастер", "мастеру", "наряд", "наряду", "заказ", "запчасти", "запчасть",
         "который", "которая", "цеху", "цехе", "сервис"];

    /// <summary>Задание модели: конец заметок смены и просьба разложить их на отдельные дела.</summary>
    public static LlmTask TaskFor(string notes) => new(
        Kind,
        "Мастер надиктовал при передаче смены: «" + Tail(notes.Trim()) + "»\nРазложи на отдельные дела: одно дело — одна машина или один клиент.",
        Schema, 800);

    /// <summary>Можно ли разложить: работает только языковая модель.</summary>
    public async Task<bool> CanBreakDownAsync() => (await model.StateAsync()).CanAsk;

    /// <summary>Разбор, если заметки потом не правили. <paramref name="json"/> — <see cref="CashShift.NotesBreakdown"/>.</summary>
    public static NotesBreakdown? Read(string? notes, string? json)
    {
        if (string.IsNullOrWhiteSpace(notes) || string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var b = JsonSerializer.Deserialize<NotesBreakdown>(json, Json);
            // Заметки правили уже после разбора — дела разошлись с текстом, не показываем.
            return b?.Hash == NotesBreakdown.HashOf(notes) ? b : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Разложить заметки смены. Готовый разбор берётся из самой смены или из одной из прошлых смен
    /// с теми же заметками; иначе заметки разбираются заново. <paramref name="ask"/> — false, когда модель спрашивать нельзя:
    /// тогда без готового разбора ничего не показывается, и мастер увидит обычный текст.
    /// Своё соединение с базой: разбор идёт фоном, а контекст сменного отчёта ждать его не должен.
    /// </summary>
    public async Task<NotesBreakdown?> BreakDownAsync(int shiftId, bool ask = true, CancellationToken cancel = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var own = await db.CashShifts.AsNoTracking()
            .Where(s => s.Id == shiftId)
            .Select(s => new { s.Notes, s.NotesBreakdown })
            .FirstOrDefaultAsync(cancel);
        if (own is null || string.IsNullOrWhiteSpace(own.Notes)) return null;

        var ready = Read(own.Notes, own.NotesBreakdown);
        if (ready is not null) return ready;

        // Те же заметки могли уже разобрать в одной из прошлых смен — узнаём их по хэшу.
        var previous = await db.CashShifts.AsNoTracking()
            .Where(s => s.Id != shiftId && s.NotesBreakdown != null)
            .OrderByDescending(s => s.Id)
            .Take(5)
            .Select(s => new { s.Notes, s.NotesBreakdown })
            .ToListAsync(cancel);
        var hash = NotesBreakdown.HashOf(own.Notes);
        var breakdown = previous.Select(s => Read(s.Notes, s.NotesBreakdown)).FirstOrDefault(b => b?.Hash == hash);
        if (breakdown is null && !ask) return null;
        if (breakdown is null)
        {
            var answer = await model.AskAsync(TaskFor(own.Notes), cancel);
            List<NoteItem> items;
            try { items = Parse(answer); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                log.LogWarning(ex, "The breakdown of the notes is not by the form: {Answer}", answer);
                throw new ServiceException("Языковая модель ответила не по форме — заметки остались как есть.");
            }
            var orders = await OpenOrdersAsync(db, cancel);
            breakdown = new NotesBreakdown(hash, items
                .Select(i =>
                {
                    var (orderId, choice) = Match(i, orders);
                    return i with { OrderId = orderId, Candidates = choice.Count > 0 ? choice : null };
                })
                .ToList());
        }

        await SaveAsync(db, shiftId, own.Notes, breakdown, cancel);
        return breakdown;
    }

    /// <summary>Мастер сам выбрал машину для строки разбора.</summary>
    public async Task ChooseAsync(int shiftId, int index, int? orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var own = await db.CashShifts.AsNoTracking()
            .Where(s => s.Id == shiftId)
            .Select(s => new { s.Notes, s.NotesBreakdown })
            .FirstOrDefaultAsync();
        var breakdown = Read(own?.Notes, own?.NotesBreakdown);
        if (breakdown is null || index < 0 || index >= breakdown.Items.Count)
            throw new ServiceException("Заметки уже изменились — откройте Главную заново.");

        var items = breakdown.Items.ToList();
        // Выбор свой — не меняем ни «ждём_запчасти», ни комментарий, только машину.
        items[index] = items[index] with { OrderId = orderId, Candidates = null, ByHand = true };
        await SaveAsync(db, shiftId, own!.Notes!, breakdown with { Items = items }, CancellationToken.None);
    }

    /// <summary>Разбор ответа модели: массив <c>items</c> по нашей JSON-схеме.</summary>
    internal static List<NoteItem> Parse(string answer)
    {
        var items = JsonValue.Parse(answer)?["items"] as JsonArray ?? throw new JsonException("no items");
        var result = new List<NoteItem>();
        foreach (var raw in items.OfType<JsonObject>())
        {
            var who = Text(raw["who"]);
            var details = Text(raw["details"]);
            // Пустую строку в список не пускаем.
            if (who.Length == 0 && details.Length == 0) continue;
            result.Add(new NoteItem(who, Text(raw["action"]) switch
            {
                "выдать" => NoteAction.Issue,
                "ждём_запчасти" or "ждем_запчасти" => NoteAction.WaitParts,
                "перезвонить" => NoteAction.Call,
                _ => NoteAction.Other,
            }, details));
        }
        return result;
    }

    /// <summary>
    /// Какую из своих открытых машин назвали в строке. Ответ, только если один наряд явно
    /// обгоняет остальных — иначе номер наряда и номер заказа переедут от разных машин.
    /// Дальше — одна машина, без кандидатов; иначе — до пяти самых похожих.
    /// </summary>
    internal static (int? OrderId, List<int> Candidates) Match(NoteItem item, IReadOnlyList<NoteOrder> orders)
    {
        var said = item.Who + " " + item.Details;
        var scored = orders.Select(o => (order: o, score: Score(item.Who, said, o))).Where(x => x.score > 0).ToList();
        if (scored.Count == 0) return (null, []);
        var best = scored.Max(x => x.score);
        var top = scored.Where(x => x.score == best).Select(x => x.order).ToList();
        if (top.Count == 1) return (top[0].Id, []);

        // «Выдать» говорят только об уже готовой машине, «ждём запчасти» — о машине с нехваткой запчастей.
        var preferred = top.Where(o => item.Action switch
        {
            NoteAction.Issue => o.Status == WorkOrderStatus.Paid,
            NoteAction.WaitParts => o.Shortage,
            _ => false,
        }).ToList();
        return preferred.Count == 1
            ? (preferred[0].Id, [])
            : (null, top.OrderByDescending(o => o.Id).Take(5).Select(o => o.Id).ToList());
    }

    /// <summary>
    /// Совпадение машины и строки: номер наряда или заказа, госномер (по цифрам),
    /// марка и модель (<see cref="NameMatcher"/>) и фамилия или имя клиента
    /// с учётом падежных окончаний.
    /// </summary>
    internal static int Score(string who, string said, NoteOrder order)
    {
        var score = 0;

        // «№385», «наряд 385», «заказ 385»
        if (Regex.IsMatch(said, $"(?:№|номер\\w*|наряд\\w*|зн|заказ\\w*)\\s*{order.Id}(?!\\d)", RegexOptions.IgnoreCase)) score += 10;

        var plate = order.Plate is null ? null : PlateDigits(order.Plate);
        if (plate is not null && Regex.IsMatch(said, "(?<!\\d)" + plate + "(?!\\d)")) score += 6;

        var words = Words(who).Where(w => w.Length >= 3 && !Generic.Contains(w)).ToList();

        // Марку и модель сверяет NameMatcher: по всем словам сразу или по одному слову.
        var car = (order.Make + " " + order.Model).Trim();
        string[] carNames = [car, order.Make ?? "", order.Model ?? ""];
        if (car.Length > 0 && words.Count > 0 && (NameMatcher.Score(car, string.Join(' ', words)) is <= 4 ||
                                                  words.Any(w => carNames.Any(n => n.Length > 0 && NameMatcher.Score(n, w) is <= 3))))
            score += 5;

        // Фамилия или имя клиента — в любом падеже.
        if (order.Client is { } client && words.Count > 0)
        {
            var names = Words(client).Where(w => w.Length >= 3).ToList();
            if (words.Any(w => w.Length >= 4 && names.Any(n => SameName(w, n)))) score += 5;
        }

        return score;
    }

    /// <summary>Одна и та же фамилия или имя в разных падежах.</summary>
    internal static bool SameName(string a, string b)
    {
        var sa = Stem(a);
        return sa is { Length: >= 3 } && sa == Stem(b);
    }

    private static string Stem(string word)
    {
        foreach (var ending in CaseEndings)
            if (word.Length - ending.Length >= 3 && word.EndsWith(ending, StringComparison.Ordinal))
                return word[..^ending.Length];
        return word;
    }

    private static List<string> Words(string text) => Regex.Matches(text.ToLowerInvariant().Replace('ё', 'е'), @"[\p{L}\p{Nd}-]+")
        .Select(m => m.Value).ToList();

    private static string? PlateDigits(string plate)
    {
        var m = Regex.Match(plate, @"\d{3}");
        return m.Success ? m.Value : null;
    }

    private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    private static string Tail(string notes)
    {
        if (notes.Length <= MaxChars) return notes;
        var cut = notes[^MaxChars..];
        // С середины фразы не начинаем, если конец фразы недалеко.
        var start = cut.IndexOfAny(['.', '!', '?', '\n']);
        return start is > 0 and < 300 ? cut[(start + 1)..].TrimStart() : cut;
    }

    private static async Task<List<NoteOrder>> OpenOrdersAsync(AppDbContext db, CancellationToken cancel) => await db.WorkOrders.AsNoTracking()
        .Where(o => o.Status != WorkOrderStatus.Closed)
        .Select(o => new NoteOrder(o.Id, o.Car != null ? o.Car.Make : null, o.Car != null ? o.Car.Model : null,
            o.Car != null ? o.Car.PlateNumber : null, o.Client != null ? o.Client.Name : null, o.Status, o.HasShortage))
        .ToListAsync(cancel);

    private static async Task SaveAsync(AppDbContext db, int shiftId, string notes, NotesBreakdown breakdown, CancellationToken cancel)
    {
        var json = JsonSerializer.Serialize(breakdown, Json);
        // Заметки могли за это время переписать — хэш бы всё равно узнал, но так чище.
        await db.CashShifts.Where(s => s.Id == shiftId && s.Notes == notes)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.NotesBreakdown, json), cancel);
    }
}
