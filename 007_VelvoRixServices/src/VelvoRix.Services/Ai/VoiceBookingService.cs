using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Ai;

/// <summary>
/// Writes down what a mechanic said about a client and his car, and finds who
/// that is in the base.
/// </summary>
public sealed partial class VoiceBookingService
{
    private readonly LanguageModelService _model;
    private readonly AiPromptService _prompts;
    private readonly ClientService _clients;
    private readonly CarCatalogService _catalog;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IClock _clock;
    private readonly ILogger<VoiceBookingService> _log;

    /// <summary>The kind of task given to the language model.</summary>
    public const string Kind = "voice-booking";

    /// <summary>
    /// What it tells the model: to copy what it is told, not to think of it.
    /// </summary>
    public const string DefaultInstruction =
        "Мастер автосервиса надиктовал запись клиента на ремонт. Выпиши из его слов: "
        + "client — фамилия или имя клиента, как сказано; "
        + "car — машина: марка, модель, номер, как сказано; "
        + "reason — зачем едет: работа или жалоба, короткой фразой, как сказано. "
        + "Дату, время и телефон не выписывай. "
        + "Чего не сказано, оставь пустым. Ничего не добавляй от себя.";

    public VoiceBookingService(
        LanguageModelService model, AiPromptService prompts, ClientService clients,
        CarCatalogService catalog, IDbContextFactory<AppDbContext> dbFactory,
        IClock clock, ILogger<VoiceBookingService> log)
    {
        _model = model;
        _prompts = prompts;
        _clients = clients;
        _catalog = catalog;
        _dbFactory = dbFactory;
        _clock = clock;
        _log = log;
    }

    public static LlmTask TaskFor(string text, string instruction) =>
        new(Kind,
            instruction + "\n\nСлова мастера: «" + text + "»",
            Schema, MaxTokens: 200);

    /// <summary>Writes down what the master said.</summary>
    /// <returns>
    /// What it made of it
    /// </returns>
    public async Task<VoiceBooking> ParseAsync(string text, CancellationToken cancel = default)
    {
        string heard = text.Trim();

        var now = _clock.Now;
        var (day, time) = SpokenDate.Find(heard, now);
        if (day == null && time != null)
            day = now.TimeOfDay < time ? now.Date : now.Date.AddDays(1);  // tomorrow when that hour is gone

        string? phone = PhoneOf(heard);
        string? client = null, car = null, reason = null;
        bool byModel = false;

        if ((await _model.StateAsync()).CanAsk)
        {
            try
            {
                (client, car, reason) = Read(
                    await _model.AskAsync(TaskFor(heard, await _prompts.TextAsync("voice")), cancel),
                    heard);
                byModel = true;
            }
            catch (ServiceException e)
            {
                _log.LogInformation("The record said aloud went without the language model: {Reason}",
                    e.Message);
            }
        }

        if (!byModel)
        {
            car = await CarInWordsAsync(heard);
            reason = heard;
        }

        var (id, name, carId) = await FindAsync(client, phone, car);
        return new VoiceBooking(heard, day, time, id, name ?? client,
            phone, carId, carId == null ? await CarNameAsync(car) : null,
            string.IsNullOrWhiteSpace(reason) ? heard : reason, byModel);
    }

    /// <summary>What the model answered, checked.</summary>
    internal static (string? Client, string? Car, string? Reason) Read(string answer, string heard)
    {
        try
        {
            var node = JsonNode.Parse(answer);
            return (Said(node?["client"]?.GetValue<string>(), heard),
                    Said(node?["car"]?.GetValue<string>(), heard),
                    Clean(node?["reason"]?.GetValue<string>()));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Finds a car in the words themselves, without the language model:
    /// the first word of three letters or more that the catalogue knows.
    /// </summary>
    internal async Task<string?> CarInWordsAsync(string heard)
    {
        foreach (var word in Words(heard).Where(w => w.Length >= 3))
        {
            var guess = await _catalog.GuessAsync(word);
            if (guess?.Make != null) return (guess.Make + " " + guess.Model).Trim();
        }
        return null;
    }

    internal static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('.', ',');

    /// <summary>
    /// Drops what isn't what the master said — the name it wasn't given.
    /// A made-up name is what the service exists to prevent.
    /// </summary>
    internal static string? Said(string? value, string heard)
    {
        string? s = Clean(value);
        if (s == null) return null;
        var words = Words(heard);
        return Words(s).All(w => words.Any(h => SmartSearchService.SameWord(h, w))) ? s : null;
    }

    internal static List<string> Words(string text) =>
        System.Text.RegularExpressions.Regex.Split(text.ToLowerInvariant().Replace('ё', 'е'), @"[^\p{L}\p{Nd}]+")
                 .Where(w => w.Length >= 2).ToList();

    /// <summary>A phone number, in the way it is kept: ten digits from a 9.</summary>
    internal static string? PhoneOf(string text)
    {
        var m = PhonePattern().Match(text);
        if (!m.Success) return null;
        var digits = new string(m.Value.Where(char.IsAsciiDigit).ToArray());

        if (digits.Length != 10) return "+7" + digits.Substring(1);
        return "+7" + digits;
    }

    /// <summary>
    /// Who in the base this is: by the phone when it is known, else by every
    /// word of the name; among a few namesakes, the one whose car was named.
    /// Otherwise nobody.
    /// </summary>
    internal async Task<(int? ClientId, string? Name, int? CarId)> FindAsync(string? said, string? phone, string? car)
    {
        var hits = new List<(int Id, string Name)>();

        if (phone != null)
            hits = (await _clients.FindByPhoneAsync(0, new[] { phone }))
                .Select(c => (c.Id, c.Name)).ToList();

        // The name, word by word: each word of it has to be one of the
        // client's, give or take a slip.
        if (hits.Count == 0 && said != null)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var all = await db.Clients.AsNoTracking().Select(c => new { c.Id, c.Name }).ToListAsync();
            var words = Words(said).Where(w => w.Length >= 3).ToList();
            hits = all.Where(c => words.Count > 0
                && words.All(w => Words(c.Name).Any(n => SameSurname(w, n))))
                .Select(c => (c.Id, c.Name)).ToList();
        }

        if (hits.Count == 1)
        {
            int id = hits[0].Id;
            return (id, hits[0].Name, await CarOfAsync(id, car));
        }

        // Few people, a car named: which of them is it — surnames repeat,
        // the car is the certain part.
        if (hits.Count is > 1 and <= 20 && car != null)
        {
            var matching = new List<((int Id, string Name), int CarId)>();
            foreach (var h in hits)
            {
                int? carId = await CarOfAsync(h.Id, car);
                if (carId != null) matching.Add((h, carId.Value));
            }
            if (matching.Count == 1)
                return (matching[0].Item1.Id, matching[0].Item1.Name, matching[0].CarId);
        }

        return (null, null, null);
    }

    /// <summary>
    /// The same surname: the same name, or one slip apart — "Ивенов"
    /// against "Иванов".
    /// </summary>
    internal static bool SameSurname(string said, string name) =>
        ShiftNotesService.SameName(said, name)
        || (Math.Abs(said.Length - name.Length) <= 1 && (SmartSearchService.Slip(said, name) || SmartSearchService.Slip(name, said)));

    /// <summary>
    /// Which of the client's cars is named — when the master said none,
    /// the client's one car is certain, and none of several means asking.
    /// </summary>
    internal async Task<int?> CarOfAsync(int clientId, string? said)
    {
        var cars = await _clients.GetCarsAsync(clientId);
        if (said == null) return cars.Count == 1 ? cars[0].Id : null;

        var words = Words(said).Where(w => w.Length >= 3).ToList();
        var matching = cars.Where(c => words.Any(w =>
            new[] { c.Make, c.Model ?? "" }.Any(n => n.Length > 0
                // the model may be said without the make
                && NameMatcher.Score(n, w) is { } score && score <= 3))
            || words.Any(w => (c.PlateNumber ?? "").Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        return matching.Count == 1 ? matching[0].Id : null;
    }

    /// <summary>
    /// What it is called here: the catalogue's make and model when the car
    /// is in it, and what was said otherwise.
    /// </summary>
    internal async Task<string?> CarNameAsync(string? said)
    {
        if (said == null) return null;
        var guess = await _catalog.GuessAsync(said);
        return guess.Make == null ? said : (guess.Make + " " + guess.Model).Trim();
    }

    [System.Text.RegularExpressions.GeneratedRegex("(?<!\\d)(?:(?:\\+?7|8)[\\s\\-()]*)?9(?:[\\s\\-()]*\\d){9}(?!\\d)")]
    private static partial System.Text.RegularExpressions.Regex PhonePattern();

    /// <summary>
    /// What it is made of: three strings, all required — the client, the
    /// car and the reason.
    /// </summary>
    private static readonly string Schema = LlmTask.SchemaText(new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["client"] = new JsonObject { ["type"] = "string" },
            ["car"] = new JsonObject { ["type"] = "string" },
            ["reason"] = new JsonObject { ["type"] = "string" },
        },
        ["required"] = new JsonArray { "client", "car", "reason" },
    });
}
