namespace VelvoRix.Services.Ai;

using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Maintenance;
using Microsoft.Extensions.Logging;

/// <summary>
/// Hears a master's whole dictation while a new order form is open: the client, the car, what
/// is wrong and what is to be done, all spoken in one breath. Nothing reaches the order until
/// the master sees it in the form and saves it.
/// </summary>
/// <remarks>
/// The language model reads what was spoken and answers with strict JSON: the client's surname,
/// the make, model or number plate of the car, the works as they were spoken, and what is wrong
/// with the car. Without the language model the car is looked for in the words alone and the
/// whole dictation becomes the complaint. The customer and the car are searched among the saved
/// records, and the works in the active works catalogue, by the wording match and the smart
/// search together.
/// </remarks>
public sealed class VoiceOrderService(
    LanguageModelService model, AiPromptService prompts, VoiceBookingService booking,
    WorkCatalogService catalog, SmartSearchService smart, ILogger<VoiceOrderService> log)
{
    /// <summary>The activity the order is heard with.</summary>
    public const string Kind = "voice-order";

    /// <summary>
    /// The smart search score at which its best work is taken on its own.
    /// </summary>
    public const float SureScore = 0.7f;

    /// <summary>
    /// The smart search score at which its best work is taken when the wording match also puts
    /// the same work first.
    /// </summary>
    public const float WordsAgreeScore = 0.55f;

    /// <summary>
    /// How much better the best work must be than the second to be offered at all:
    /// a guessed work is better left unnamed than wrong.
    /// </summary>
    public const float ClearOfNext = 0.1f;

    /// <summary>What is asked of the language model when the catalogue has no text overriding the default.</summary>
    public const string DefaultInstruction =
        "Мастер автосервиса надиктовал заказ-наряд. Выпиши из его слов: client — фамилия клиента, если названа; "
        + "car — марка, модель или госномер, как сказано; complaint — на что жалуется клиент, что не так с машиной, как сказано; "
        + "works — работы, которые мастер называет сделать, каждая работа отдельной строкой, как сказано. "
        + "«Заменить масло и фильтр» — это две работы: «заменить масло», «заменить фильтр». Жалобу в работы не переноси. Пробег не пиши. "
        + "Чего не сказано, оставь пустым. Ничего не добавляй от себя.\n\n"
        + "Пример: «Сидоров, Логан, пробег 90 тысяч, стучит спереди справа, поменять масло и свечи» → "
        + "{\"client\":\"Сидоров\",\"car\":\"Логан\",\"complaint\":\"стучит спереди справа\",\"works\":[\"поменять масло\",\"поменять свечи\"]}";

    private static readonly string Schema = LlmTask.SchemaText(new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["client"] = new JsonObject { ["type"] = "string" },
            ["car"]    = new JsonObject { ["type"] = "string" },
            ["complaint"]   = new JsonObject { ["type"] = "string" },
            ["works"]  = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
        },
        ["required"] = new JsonArray { "client", "car", "complaint", "works" },
    });

    /// <summary>
    /// The beginnings of words that only look a thing over or check it, as opposed to changing it.
    /// </summary>
    private static readonly string[] Looks =
    [
        "посмотр", "смотр", "осмотр", "провер", "глян", "диагност", "дефект",
    ];

    /// <summary>The beginnings of words that change a thing: замена, заменить, поменять, сменить, меняю.</summary>
    private static readonly string[] Replaces = ["замен", "помен", "смен", "меня"];

    /// <summary>The task the language model is given: the instruction, then what was said.</summary>
    public static LlmTask TaskFor(string text, string instruction) =>
        new(Kind, $"{instruction}\n\nСлова мастера: «{text}»", Schema, 300);

    /// <summary>
    /// What the master gave aloud, broken down for the form: the customer and the car, the
    /// complaint and the works, each read against the records already saved. With a customer
    /// already on the form only a vehicle of that customer is looked for.
    /// </summary>
    public async Task<VoiceOrder> ParseAsync(string text, int? clientId = null, CancellationToken cancel = default)
    {
        string heard = text.Trim();
        // The phone and the mileage come from the words themselves whether or not the language
        // model is asked, which is why the instruction tells it to leave the mileage out.
        string? phone = VoiceBookingService.PhoneOf(heard);
        int? mileage = SpokenMileage.Find(heard);

        string? client = null;
        string? car = null;
        string? complaint = null;
        List<string> said = [];
        bool byModel = false;
        if ((await model.StateAsync()).CanAsk)
        {
            try
            {
                (client, car, complaint, said) = Read(await model.AskAsync(TaskFor(heard, await prompts.TextAsync(Kind)), cancel), heard);
                // Set only once an answer came back. An answer Read could not take apart still
                // counts as heard by the model, and then finds nothing.
                byModel = true;
            }
            catch (ServiceException x)
            {
                log.LogInformation("The order said aloud went without the language model: {Reason}", x.Message);
            }
        }

        // Without the language model the car is looked for in the words alone, and the whole
        // dictation lands in the complaint rather than being lost.
        if (!byModel)
        {
            car = await booking.CarInWordsAsync(heard);
            complaint = heard;
        }
        // Nor is it lost when the language model found neither a complaint nor a work in it.
        else if (complaint == null && said.Count == 0)
        {
            complaint = heard;
        }

        int? foundId = clientId;
        string? name = null;
        int? carId;
        // With a customer already on the form, the found id stays that customer's and the name
        // stays null, so the spoken surname fills it below.
        if (clientId is int asked)
        {
            carId = await booking.CarOfAsync(asked, car);
        }
        else
        {
            (foundId, name, carId) = await booking.FindAsync(client, phone, car);
        }

        // Looked for only when no saved car was matched.
        string? readYear = carId == null ? await booking.CarNameAsync(car) : null;

        return new VoiceOrder(
            heard, foundId, name ?? client, phone, carId, readYear, mileage, complaint,
            await WorksAsync(said, cancel),
            byModel);
    }

    /// <summary>
    /// The language model's answer taken apart: the client, the car and the complaint as said
    /// aloud, checked against the words that were actually heard for any of them the model
    /// invented, and the works kept apart for the catalogue's matching.
    /// </summary>
    internal static (string? Client, string? Car, string? Complaint, List<string> Works) Read(string answer, string heard)
    {
        try
        {
            JsonNode? node = JsonNode.Parse(answer);
            // A missing or non-array "works" reads as no works.
            JsonArray works = node?["works"] as JsonArray ?? [];
            // Items Clean turns to null are dropped. Of works with the same search key, only the
            // first spoken is kept.
            List<string> said = works.Select(w => VoiceBookingService.Clean(w?.GetValue<string>()))
                .OfType<string>()
                .Where(w => WasSaid(w, heard))
                .DistinctBy(SmartSearchService.Key)
                .ToList();
            // A non-string value makes GetValue throw InvalidOperationException; the catch then
            // drops the whole answer, not just that field.
            string? complaint = VoiceBookingService.Clean(node?["complaint"]?.GetValue<string>());
            return (
                VoiceBookingService.Said(node?["client"]?.GetValue<string>(), heard),
                VoiceBookingService.Said(node?["car"]?.GetValue<string>(), heard),
                complaint != null && WasSaid(complaint, heard) ? complaint : null,
                said);
        }
        catch (Exception x) when (x is JsonException or InvalidOperationException or FormatException)
        {
            // Nothing taken from a malformed answer; ParseAsync then falls back to the whole
            // dictation as the complaint.
            return (null, null, null, []);
        }
    }

    /// <summary>
    /// Whether any meaningful word of a spoken item is among the heard words: an item the model
    /// made up does not survive here.
    /// </summary>
    private static bool WasSaid(string line, string heard)
    {
        List<string> words = VoiceBookingService.Words(heard);
        // A line with no meaningful word never counts as said.
        return RecommendationWorks.Meaningful(line).Any(w => words.Any(h => SmartSearchService.SameWord(h, w)));
    }

    /// <summary>
    /// The spoken works put among the catalogue's active works. A catalogue work found for two
    /// spoken works is taken only once, first spoken first. A spoken work with nothing close
    /// enough stays as it was said: filling the form with what the master meant beats a work
    /// chosen for the sake of one.
    /// </summary>
    private async Task<IReadOnlyList<VoiceOrderWork>> WorksAsync(List<string> said, CancellationToken cancel)
    {
        // The catalogue is not loaded when nothing was spoken to match.
        if (said.Count == 0)
        {
            return [];
        }

        List<Work> works = (await catalog.ListAsync()).Where(w => w.IsActive).ToList();
        List<VoiceOrderWork> result = [];
        foreach (string words in said)
        {
            Work? work = await FindAsync(words, works, cancel);
            // Unmatched spoken works are always kept. A catalogue work already taken is skipped
            // for a later spoken work.
            if (work == null || !result.Any(r => r.Work?.Id == work.Id))
            {
                result.Add(new(words, work, work?.Name ?? SmartSearchService.OfferName(words, [])));
            }
        }

        return result;
    }

    /// <summary>
    /// The catalogue work a spoken work is: nothing when no candidate—over the wording match or
    /// the smart search—speaks clearly, which is better than the wrong one.
    /// </summary>
    private async Task<Work?> FindAsync(string words, List<Work> works, CancellationToken cancel)
    {
        // A work that changes a thing is no offer for one that is only to be looked over, and the
        // other way round: "посмотреть свечи" must not land on «Замена свечей».
        works = works.Where(w => !OtherAction(words, w.Name)).ToList();
        // Up to two are asked for, so that a single wording hit can be told from a tie; only a
        // lone hit is taken when the smart search gives nothing.
        List<Work> byWords = RecommendationWorks.Find(works, w => w.Name, words, 2);
        IReadOnlyList<SmartHit> hits = [];
        try
        {
            // When the smart search is not ready, or fails, hits stay empty and the wording match
            // decides alone.
            if (smart.IsReady)
            {
                hits = await smart.FindAsync("work", words, works.Select(w => (w.Id, w.Name)).ToList(), 3, cancel);
            }
        }
        catch (ServiceException x)
        {
            log.LogInformation("The works said aloud were looked for by words only: {Reason}", x.Message);
        }

        // A remembered choice outweighs anything a search makes of the words.
        SmartHit? remembered = hits.FirstOrDefault();
        // Only the first hit is looked at, and its score does not matter.
        if (remembered is { Remembered: true })
        {
            return works.First(w => w.Id == remembered.Id);
        }

        if (hits.Count == 0)
        {
            return byWords.Count == 1 ? byWords[0] : null;
        }

        SmartHit top = hits[0];
        // Top 0.80 and second 0.72 are 0.08 apart, under 0.1, so nothing is offered even though
        // 0.80 passes SureScore.
        if (hits.Count > 1 && top.Score - hits[1].Score < ClearOfNext)
        {
            return null;
        }

        // A work is offered only when the search is sure of it, or fairly sure and the wording
        // match puts the same work first.
        return top.Score >= SureScore || (top.Score >= WordsAgreeScore && byWords.FirstOrDefault()?.Id == top.Id)
            ? works.First(w => w.Id == top.Id) : null;
    }

    /// <summary>
    /// Whether two works—the spoken words and a catalogue work's name—speak of different
    /// actions: one changing a part, the other only looking it over or checking it. Names
    /// without an action to speak of are neither, and no objection is made to them.
    /// </summary>
    internal static bool OtherAction(string said, string work)
    {
        int a = Action(said);
        int b = Action(work);
        // Zero on either side means no objection, so "масло" alone can match any work.
        return a != 0 && b != 0 && a != b;
    }

    /// <summary>One at most of the two actions a work may be: 1 to only look it over, 2 to change it, 0 neither.</summary>
    private static int Action(string text)
    {
        List<string> words = VoiceBookingService.Words(text);
        bool replaces = words.Any(w => Replaces.Any(r => w.StartsWith(r, StringComparison.Ordinal)));
        bool looks = words.Any(w => Looks.Any(l => w.StartsWith(l, StringComparison.Ordinal)));
        // Words of both kinds, as in "проверить и заменить", count as neither.
        return replaces == looks ? 0 : looks ? 1 : 2;
    }
}
