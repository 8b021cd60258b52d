/*
 * Turns the program's business figures into short Russian texts written by a language model: the
 * morning to-do list, the summary for the head of the service, the one for the accountant, and
 * what needs attention right now. FactsOf and the list helpers build captioned facts, and TaskFor
 * wraps them, minus the empty ones, into a prompt with a JSON schema. WriteTaskAsync asks the
 * model, and Check drops every sentence whose numbers do not occur in those same facts. The
 * morning summary is saved to settings once per day. A background loop writes it, an in-process
 * semaphore serializes writers, and a dated lock entry in settings keeps a second PC from writing
 * it at the same time.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Ai;

/// <summary>Пишет связный текст по числам программы: утреннюю сводку, сводку для руководителя,
/// для бухгалтера и то, что требует внимания прямо сейчас.</summary>
public sealed partial class SummaryTextService(LanguageModelService model, Reports.ReportService reports,
    CashDifferenceService differences, Orders.ShiftBriefService brief, CallLogService calls,
    Stock.ReorderService reorder, SettingsService settings, Orders.WorkingHoursService hours,
    ThisPc pc, VelvoRix.Data.IClock clock, AiPromptService prompts, Orders.AppointmentService appointments,
    ILogger<SummaryTextService> log)
{
    /// <summary>Вид задания для языковой модели.</summary>
    public const string Kind = "summary";

    /// <summary>Стандартные правила, если администратор не задал свои.</summary>
    public const string DefaultRules =
        "Пиши по-русски, просто, как говорят в сервисе. Числа пиши ровно как в данных — с пробелами "
        + "и «₽», не округляй, не складывай и не пересчитывай. Не придумывай того, чего нет в данных. "
        + "Не путай, к чему относится число (наряды — не мастера и не машины на записи); чего нет в "
        + "данных — того нет, не пиши о нём. Без общих слов и оценок, которых не видно из данных.";

    /// <summary>
    /// Settings key that holds the serialized MorningSummary; MorningAsync treats it as written
    /// only when its Date is today.
    /// </summary>
    private const string MorningKey = "Ai.Morning";
    /// <summary>
    /// Settings key for the cross-PC lock, stored as "yyyy-MM-dd|pc name|round-trip time".
    /// </summary>
    private const string LockKey = "Ai.MorningLock";
    /// <summary>
    /// Bounds how far back the Yesterday part steps over closed days, so a schedule with no working
    /// days cannot loop forever.
    /// </summary>
    private const int MaximumClosedDays = 7;

    /// <summary>
    /// Gives group-separated amounts and Russian weekday and month names in every fact.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>За сколько до открытия пишется утренняя сводка.</summary>
    public static readonly TimeSpan MorningLead = TimeSpan.FromMinutes(90);

    /// <summary>Сколько чужая блокировка записи утренней сводки считается действующей.</summary>
    private static readonly TimeSpan MorningLock = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Pause between attempts in KeepMorningAsync.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(5);

    /// <summary>Подписи фактов, которые относятся к текущему моменту, а не к периоду.</summary>
    private static readonly HashSet<string> Now =
    [
        "Не оплачено по нарядам в работе", "Нарядов в работе сейчас", "Наряды, которые ждут запчастей",
        "Оплачены и ждут выдачи клиенту", "Расхождения при пересменке", "Отменено поставщиком и не перезаказано",
        "Пропущенные звонки без перезвона", "Нужно заказать"
    ];

    /// <summary>
    /// Serializes PrepareMorningAsync and RewriteMorningAsync within this instance; other PCs are
    /// held off by the LockKey entry instead.
    /// </summary>
    private readonly SemaphoreSlim _writing = new(1, 1);

    /// <summary>Схема ответа — по количеству предложений из задания.</summary>
    private static string Schema(int sentences) => LlmTask.SchemaText(new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["sentences"] = new JsonObject
            {
                ["type"] = "array", ["maxItems"] = sentences,
                ["description"] = "выводы — по одному предложению; числа ровно как в данных",
                ["items"] = new JsonObject { ["type"] = "string" }
            }
        },
        ["required"] = new JsonArray("sentences")
    });

    /// <summary>Стандартное задание для сводки. Администратор может заменить его своим.</summary>
    public static string DefaultInstruction(SummaryTask task) => task switch
    {
        // Руководителю нужны выводы, а не список данных.
        SummaryTask.Chief =>
            "Коротко для руководителя сервиса: как прошёл период — выручка и сравнение с "
            + "прошлым, средний чек, какие работы делали чаще, кто из мастеров выработал "
            + "больше. Сделай выводы: что хорошо, что плохо, на что обратить внимание; "
            + "не перечисляй все данные. 3–5 предложений.",
        // Бухгалтеру — деньги по тем же данным.
        SummaryTask.Accountant =>
            "Для бухгалтера: деньги за период — по кассам, расходы, неоплаченное, скидки, "
            + "закупка и доход с запчастей. Сделай выводы, не перечисляй все данные. "
            + "3–5 предложений, без оценок работы мастеров.",
        SummaryTask.Burning =>
            "Что требует внимания прямо сейчас: неоплаченное, ждут запчастей, оплачены и "
            + "ждут выдачи, расхождения при пересменке, отменённое поставщиком, пропущенные "
            + "звонки, что заказать. Называй наряд, машину и клиента, если они есть в данных. "
            + "Только то, где есть что делать, самое важное — первым; 2–6 предложений. "
            + "Если всё спокойно — одно предложение об этом.",
        // Утренняя сводка: список дел на день.
        _ =>
            "Утренняя сводка для мастеров перед открытием: список дел на сегодня. Одно дело — "
            + "одно короткое предложение, которое начинается с действия: «Выдать…», "
            + "«Заказать…», «Перезвонить…», «Проверить, почему стоит…». Называй номер "
            + "наряда, машину и клиента, а сумму — ровно как в данных, например: "
            + "«Заказать комплект ГРМ для № 45 Лада Веста, Иванов И. И.; не оплачено 12 000 ₽». "
            + "Что относится к одному наряду, объедини в одно предложение; один наряд не "
            + "упоминай дважды. Не копируй строки данных целиком: длинные названия запчастей "
            + "сокращай до сути. Сначала самое срочное: просроченная выдача, отменённое "
            + "поставщиком, незаказанные запчасти, кому перезвонить; потом кого выдать "
            + "сегодня, что зависло. Про оплату — не больше трёх самых крупных сумм "
            + "(«Не оплачено: № …») и общий итог, если он есть. Не больше 10 предложений."
    };

    /// <summary>Собирает задание из фактов. <paramref name="instruction"/> и <paramref name="rules"/> —
    /// правки администратора; без них берутся стандартные задание и правила.</summary>
    public static LlmTask TaskFor(SummaryTask task, IReadOnlyList<SummaryFact> facts,
        string? instruction = null, string? rules = null) =>
        new(Kind,
            "Данные автосервиса (их посчитала программа; других цифр нет):\n"
            + string.Join("\n", facts.Where(f => f.Value != Absent).Select(f => $"— {f}")) + "\n\n"
            + $"Задание: {instruction ?? DefaultInstruction(task)}\n"
            + $"Правила: {rules ?? DefaultRules}",
            Schema(task == SummaryTask.Morning ? 10 : 6), task == SummaryTask.Morning ? 1200 : 700);

    /// <summary>Задание с правками администратора.</summary>
    private async Task<LlmTask> TaskOfServiceAsync(SummaryTask task, IReadOnlyList<SummaryFact> facts) =>
        TaskFor(task, facts, await prompts.TextAsync(AiPromptService.KeyOf(task)), await prompts.TextAsync("rules"));

    /// <summary>Одни и те же подписи и порядок фактов на любой текст. Пустые расходы и наценка
    /// не выводятся.</summary>
    public static IReadOnlyList<SummaryFact> FactsOf(Reports.SummaryFigures f, SummaryAttention a,
        string period, string compared)
    {
        // Previous-period figures; when null, every comparison tail is left out.
        var d = f.Previous;
        var facts = new List<SummaryFact> { new("Период", period) };

        // Appends "amount; label — previous amount, ±N %". For example, 11 000 ₽ against 10 000 ₽
        // gives ", +10 %", and with no previous value only the amount remains.
        void Money(string caption, long now, long? before) => facts.Add(new(caption,
            Rub(now) + (before is null ? "" : $"; {compared} — {Rub(before.Value)}{Percent(now, before.Value)}")));
        // A period with nothing closed and no revenue collapses into one "не было" line, which
        // mentions the comparison only if the previous period had closed orders.
        if (f is { Closed: 0, Revenue: 0 })
            facts.Add(new("Проведённые наряды", "не было" + (d is { Closed: > 0 }
                ? $"; {compared} — {d.Closed.ToString(Ru)} на {Rub(d.Revenue)}" : "")));
        else
        {
            Money("Выручка (проведённые наряды)", f.Revenue, d?.Revenue);
            Money("Работы", f.Works, d?.Works);
            Money("Запчасти, продажа", f.Parts, d?.Parts);
            facts.Add(new("Закупка проданных запчастей", Rub(f.PartsCost)));
            facts.Add(new("Доход с запчастей",
                Rub(f.PartsIncome) + (f.Markup is { } markup ? $", наценка {markup:0} %" : "")));
            // The average check is added only when something was closed; the previous count
            // follows only when previous figures exist.
            facts.Add(new("Проведено нарядов", f.Closed.ToString(Ru) + (f.Closed > 0
                ? $", средний чек {Rub(f.AverageCheck)}" : "") + (d is null ? "" : $"; {compared} — {d.Closed.ToString(Ru)}")));
        }
        // Facts set to Absent stay in the list, so Check can still use them, but TaskFor leaves
        // them out of the prompt.
        facts.Add(new("Скидки", f.DiscountOrders == 0 ? Absent
            : Rub(f.Discounts) + " в " + f.DiscountOrders.ToString(Ru) + " нарядах"));
        facts.Add(new("Не оплачено по нарядам в работе", f.UnpaidOrders == 0 ? Absent
            : Rub(f.Unpaid) + " по " + f.UnpaidOrders.ToString(Ru) + " нарядам"));
        // Only accounts with any inflow or outflow are listed, each with its net signed amount;
        // the total uses the overall CashIn and CashOut.
        var cash = f.Cash.Where(c => c.In != 0 || c.Out != 0)
            .Select(c => $"{c.Account.Name} {Signed(c.In - c.Out)}").ToList();
        facts.Add(new("Деньги по кассам", cash.Count == 0 ? "движения не было"
            : string.Join(", ", cash) + "; итого " + Signed(f.CashIn - f.CashOut)));
        // Expenses are omitted entirely when zero, unlike the Absent facts above.
        if (f.Expenses != 0) facts.Add(new("Расходы", Rub(f.Expenses)));
        facts.Add(new("Нарядов в работе сейчас", f.InWork.ToString(Ru)));
        facts.Add(new("Наряды, которые ждут запчастей", f.WaitingParts == 0 ? Absent : f.WaitingParts.ToString(Ru)));
        // Captions in this group that also appear in the Now set are relabelled "Сейчас: …" by
        // MorningFacts, so they must match it character for character.
        facts.Add(new("Оплачены и ждут выдачи клиенту", f.Paid == 0 ? Absent : f.Paid.ToString(Ru) + " машин"));
        facts.Add(new("Открыто нарядов за период", f.OpenedInPeriod.ToString(Ru)));
        facts.Add(new("Запись на следующий день", f.RecordsTomorrow.ToString(Ru) + " машин"));
        facts.Add(new("Расхождения при пересменке", a.Differences == 0 ? Absent : a.Differences.ToString(Ru)));
        facts.Add(new("Отменено поставщиком и не перезаказано", a.Cancelled == 0 ? Absent : a.Cancelled.ToString(Ru) + " позиций"));
        facts.Add(new("Пропущенные звонки без перезвона", a.Missed == 0 ? Absent : a.Missed.ToString(Ru)));
        facts.Add(new("Нужно заказать", a.ToOrder == 0 ? Absent : a.ToOrder.ToString(Ru) + " позиций"));
        // Only the first three works and the first four mechanics are listed, in the order the
        // figures supply.
        if (f.TopWorks.Count > 0) facts.Add(new("Работы чаще всего", string.Join("; ",
            f.TopWorks.Take(3).Select(w => $"{w.Name} — {w.Count.ToString(Ru)} раз, {Rub(w.Amount)}"))));
        if (f.Output.Count > 0) facts.Add(new("Выработка механиков (по работам)", string.Join("; ",
            f.Output.Take(4).Select(o => $"{o.Name} — {Rub(o.Amount)}"))));
        return facts;
    }

    /// <summary>Количества того, что требует внимания: расхождения, отменённое поставщиком,
    /// пропущенные звонки и что нужно заказать.</summary>
    public async Task<SummaryAttention> AttentionAsync() =>
        new((await differences.OpenAsync()).Count, (await brief.CancelledAllAsync()).Count,
            (await calls.MissedAsync()).Count, await reorder.CountAsync());

    /// <summary>Можно ли сейчас спросить языковую модель.</summary>
    public async Task<bool> CanWriteAsync() => (await model.StateAsync()).CanAsk;

    /// <summary>Пишет текст по фактам; предложения с числами, которых нет в фактах, выбрасываются.</summary>
    public async Task<SummaryText> WriteAsync(SummaryTask task, IReadOnlyList<SummaryFact> facts,
        CancellationToken cancel = default)
    {
        // Для срочного добавляются списки: что отслеживать, кого выдать и кто должен.
        if (task == SummaryTask.Burning)
        {
            // The to-do lists are added here so that orders, cars and clients named by the model
            // can be checked against them.
            var lists = await brief.MorningListsAsync();
            var all = new List<SummaryFact>(facts);
            all.AddRange(await WatchFactsAsync(lists, await AttentionAsync()));
            all.AddRange(GiveFacts(lists));
            facts = all;
        }
        // The extended fact list is used both for the prompt and for the number check.
        return await WriteTaskAsync(task, facts, await TaskOfServiceAsync(task, facts), cancel);
    }

    /// <summary>Пишет готовое задание и сверяет текст с фактами.</summary>
    private async Task<SummaryText> WriteTaskAsync(SummaryTask task, IReadOnlyList<SummaryFact> facts,
        LlmTask llm, CancellationToken cancel)
    {
        // Check returns the kept sentences and the count of dropped ones; the log records both.
        var text = Check(await model.AskAsync(llm, cancel), facts);
        log.LogInformation("Summary text {Task}: {Kept} sentences, {Dropped} dropped by the check of the numbers",
            task, text.Sentences.Count, text.Dropped);
        // An empty result is an error for callers. The message depends on whether sentences were
        // dropped by the check or the model produced none, which includes an unparsable answer.
        if (text.Sentences.Count == 0) throw new ServiceException(text.Dropped > 0
            ? "Языковая модель написала цифры, которых нет в сводке, — такой текст не показываю. " +
              "Попробуйте ещё раз или другое задание."
            : "Языковая модель ничего не написала — попробуйте ещё раз.");
        return text;
    }

    /// <summary>Значение пустого факта: такие факты в задание не попадают.</summary>
    private const string Absent = "нет";

    /// <summary>Разбор ответа модели и сверка чисел: предложение с числом, которого нет в фактах,
    /// выкидывается целиком. Если в предложении назван наряд или госномер, его числа сверяются
    /// только с фактами, где это имя встречается.</summary>
    public static SummaryText Check(string answer, IReadOnlyList<SummaryFact> facts)
    {
        // The answer must be JSON with a "sentences" string array; blank items are skipped.
        IReadOnlyList<string> sentences;
        try
        {
            sentences = JsonNode.Parse(answer)?["sentences"]?.AsArray()
                .Select(n => n?.GetValue<string>()?.Trim() ?? "").Where(s => s.Length > 0).ToList() ?? [];
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // A malformed answer yields no sentences and zero dropped, which WriteTaskAsync
            // reports as "wrote nothing".
            return new([], 0);
        }
        // Each fact becomes one searchable line, caption plus value, so numbers in captions also
        // count as known.
        var lines = facts.Select(f => f.Caption + " " + f.Value).ToList();
        var numbers = lines.Select(l => Numbers(l).ToHashSet()).ToList();
        // Union of all numbers from all facts, used for sentences that name no order or plate.
        var known = numbers.SelectMany(n => n).ToHashSet();
        var kept = sentences.Where(s =>
        {
            // Named orders and plates with spaces removed, so "№ 45" and "№45" match the same
            // facts.
            var named = Named().Matches(s).Select(m => WhiteSpace().Replace(m.Value, "")).Distinct().ToList();
            // Числа тех фактов, где встречается названное в предложении имя.
            var scope = named.Count == 0 ? null : numbers.Where((_, i) =>
                named.Any(n => WhiteSpace().Replace(lines[i], "").Contains(n, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(n => n).ToHashSet();
            // A sentence with no numbers is always kept.
            return Numbers(s).All(n => (scope ?? known).Contains(n));
        }).ToList();
        // Dropped is the difference between the parsed and the kept sentences.
        return new(kept, sentences.Count - kept.Count);
    }

    /// <summary>Названия из текста: «№ 45», «Р 066 КК 93». Пробелы из совпадений убираются.</summary>
    [GeneratedRegex(@"№\s*\d+|[АВЕКМНОРСТУХABEKMHOPCTYX]\s*\d{3}\s*[АВЕКМНОРСТУХABEKMHOPCTYX]{2}\s*\d{2,3}",
        RegexOptions.IgnoreCase)]
    private static partial Regex Named();

    /// <summary>Числа из текста одной строкой без пробелов («12 600 ₽» → «12600»); запятая
    /// в дробной части заменяется точкой.</summary>
    internal static IEnumerable<string> Numbers(string text) =>
        NumberPattern().Matches(text).Select(m => WhiteSpace().Replace(m.Value, "")
            .Replace(',', '.').TrimEnd('.'));

    /// <summary>
    /// Digits joined by ordinary, no-break or narrow no-break spaces count as one number, so "12
    /// 600 ₽" yields "12600"; fractional parts follow a dot or comma.
    /// </summary>
    [GeneratedRegex(@"\d(?:[\d\u00A0\u202F ]*\d)?(?:[.,]\d+)*")]
    private static partial Regex NumberPattern();

    [GeneratedRegex(@"\s")]
    private static partial Regex WhiteSpace();

    /// <summary>Сохранённая утренняя сводка, если она написана на сегодня.</summary>
    public async Task<MorningSummary?> MorningAsync()
    {
        // A missing, empty or undeserializable value, or a summary dated another day, counts as
        // not written today.
        var saved = await settings.GetAsync(MorningKey);
        try
        {
            return saved is { Length: > 0 }
                ? JsonSerializer.Deserialize<MorningSummary>(saved) is { Date: var day } summary
                    && day == clock.Now.Date ? summary : null
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Когда сегодня писать утреннюю сводку: за <see cref="MorningLead"/> до открытия;
    /// в выходной — никогда.</summary>
    public async Task<DateTime?> MorningDueAsync()
    {
        // Example: opening at 09:00 on a working day gives a due time of 07:30; a closed day gives
        // null, so PrepareMorningAsync writes nothing.
        var day = await hours.GetAsync();
        var today = day.For(clock.Now.Date);
        return today.IsWorking ? clock.Now.Date + today.Open - MorningLead : null;
    }

    /// <summary>Пишет утреннюю сводку, если пора и она ещё не написана.</summary>
    public async Task<MorningSummary?> PrepareMorningAsync(CancellationToken cancel = default)
    {
        // Cancellation while waiting throws before the semaphore is taken, so Release is not
        // reached.
        await _writing.WaitAsync(cancel);
        try { return await WriteMorningAsync(cancel); }
        finally { _writing.Release(); }
    }

    /// <summary>Пишет утреннюю сводку заново, не глядя на время и уже написанную.</summary>
    public async Task<MorningSummary?> RewriteMorningAsync(CancellationToken cancel = default)
    {
        // Same semaphore as PrepareMorningAsync, so a manual rewrite waits for a running automatic
        // write.
        await _writing.WaitAsync(cancel);
        try { return await WriteMorningAsync(cancel, true); }
        finally { _writing.Release(); }
    }

    /// <summary>Пишет и сохраняет утреннюю сводку. Блокировка в настройках не даёт двум ПК
    /// писать её одновременно.</summary>
    private async Task<MorningSummary?> WriteMorningAsync(CancellationToken cancel, bool anew = false)
    {
        // Without an available model nothing is written, even for a rewrite.
        if (!await CanWriteAsync()) return null;
        // Unless rewriting, a summary that already exists for today, a closed day, or a time
        // before the due moment all return null.
        if (!anew && (await MorningAsync() is not null || await MorningDueAsync() is not { } due || clock.Now < due))
            return null;
        var now = clock.Now;
        var today = now.Date;
        // Другой ПК недавно взялся за сводку этого дня — он её и пишет.
        if ((await settings.GetAsync(LockKey))?.Split('|') is [var day, var holder, var at]
            && day == today.ToString("yyyy-MM-dd") && holder != pc.Name
            && DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var taken)
            && clock.Now - taken < MorningLock)
            return null;
        // The lock is not removed afterwards: the saved summary stops later attempts, and if
        // writing fails, another PC may take over after 15 minutes.
        await settings.SetAsync(LockKey, $"{today:yyyy-MM-dd}|{pc.Name}|{clock.Now:O}");
        var parts = await prompts.MorningPartsAsync();
        // The first fact is always the "Сегодня" line, so a count of one means no data parts
        // produced anything.
        var dataFacts = await MorningDataAsync(parts);
        // Кроме строки «Сегодня» данных нет — модель не спрашиваем.
        var morningText = dataFacts.Count <= 1
            ? new SummaryText(["Срочных дел нет: выдач, долгов, ожиданий и пропущенных звонков на сегодня нет."], 0)
            : await WriteTaskAsync(SummaryTask.Morning, dataFacts, await TaskOfServiceAsync(SummaryTask.Morning, dataFacts), cancel);
        // Exceptions from WriteTaskAsync leave the lock set and nothing saved.
        var summary = new MorningSummary(today, morningText.Sentences, morningText.Dropped, clock.Now, pc.Name);
        await settings.SetAsync(MorningKey, JsonSerializer.Serialize(summary));
        log.LogInformation("Morning summary of {Day:dd.MM} written: {Count} sentences", today, morningText.Sentences.Count);
        return summary;
    }

    /// <summary>Раз в несколько минут пробует написать утреннюю сводку. Ошибки записываются
    /// в журнал и не останавливают цикл.</summary>
    public async Task KeepMorningAsync(CancellationToken stop)
    {
        // Each pass calls PrepareMorningAsync, which returns null until the due time, so repeated
        // calls are harmless.
        while (!stop.IsCancellationRequested)
        {
            // Cancellation propagates out of the loop from here, because the filter below lets
            // OperationCanceledException through.
            try { await PrepareMorningAsync(stop); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogWarning(e, "The morning summary was not written");
            }
            // Cancellation during the pause ends the loop without an exception.
            try { await Task.Delay(RetryEvery, stop); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Факты утренней сводки: сегодняшняя дата и открытие, затем выбранные части.</summary>
    public async Task<IReadOnlyList<SummaryFact>> MorningDataAsync(MorningPart parts)
    {
        var today = clock.Now.Date;
        var schedule = await hours.GetAsync();
        // Always the first fact; WriteMorningAsync relies on that when it checks for a count of
        // one.
        var facts = new List<SummaryFact> { new("Сегодня",
            today.ToString("dddd, d MMMM", Ru) + ", открытие в " + Orders.WorkingHours.Format(schedule.For(today).Open)) };
        var lists = await brief.MorningListsAsync();
        // Each part is added only if its flag is set in the administrator's choice.
        if (parts.HasFlag(MorningPart.Give)) facts.AddRange(GiveFacts(lists));
        if (parts.HasFlag(MorningPart.Watch)) facts.AddRange(await WatchFactsAsync(lists, await AttentionAsync()));
        // Записи на сегодня — по строке на машину.
        if (parts.HasFlag(MorningPart.Record)) foreach (var a in (await appointments.ListAsync(today, today.AddDays(1)))
            .Where(a => !a.IsCanceled && a.Start.Date == today).OrderBy(a => a.Start))
            facts.Add(new("Приедет сегодня", $"{a.Start:HH:mm} — " + string.Join(", ",
                ((string?[])[a.Car?.Title ?? a.CarText, a.Client?.Name ?? a.ClientName, a.Reason])
                .Where(t => !string.IsNullOrWhiteSpace(t)))));
        // Итоги последнего рабочего дня: выходные перед сегодняшним днём пропускаются.
        if (parts.HasFlag(MorningPart.Yesterday))
        {
            // Example: on Monday with Saturday and Sunday closed, before moves Sunday → Saturday →
            // Friday. At most seven steps are taken, so it stops at eight days back even if all
            // are closed.
            var before = today.AddDays(-1);
            for (var back = 0; back < MaximumClosedDays && !schedule.For(before).IsWorking; back++)
                before = before.AddDays(-1);
            var day = before == today.AddDays(-1) ? "Вчера" : "В последний рабочий день";
            // Report for the single day before.
            var figures = await reports.SummaryAsync(before, before);
            // Only facts whose caption starts with the day label survive: the day's own line and
            // its "Вчера: …" figures. This drops the "Сегодня" line (built here with an empty
            // opening time), the "Сейчас" facts and today's records.
            facts.AddRange(MorningFacts(FactsOf(figures, await AttentionAsync(), "", "неделю назад"),
                before, today, "").Where(f => f.Caption.StartsWith(day, StringComparison.Ordinal)));
        }
        return facts;
    }

    /// <summary>Кого выдать, кто должен и общий долг, если должников больше, чем в списке.</summary>
    private static IEnumerable<SummaryFact> GiveFacts(Orders.MorningLists lists)
    {
        foreach (var line in lists.GiveBack) yield return new SummaryFact("Кого выдать", line);
        foreach (var line in lists.Owing) yield return new SummaryFact("Кто должен", line);
        // The total line appears only when there are more owing orders than listed debtors, so the
        // model does not see a sum that differs from the listed lines without a reason.
        if (lists.OwingOrders > lists.Owing.Count)
            yield return new SummaryFact("Всего не оплачено",
                Rub(lists.OwingTotal) + " по " + lists.OwingOrders.ToString(Ru) + " нарядам");
    }

    /// <summary>Что отслеживать: отменённое поставщиком, пропущенные звонки, ожидание запчастей,
    /// доставки, зависшие наряды, расхождения и что заказать.</summary>
    private async Task<IEnumerable<SummaryFact>> WatchFactsAsync(Orders.MorningLists lists, SummaryAttention a)
    {
        var facts = new List<SummaryFact>();
        // Each list item becomes its own fact, keeping the order and any names it contains
        // available to Check.
        facts.AddRange(lists.Cancelled.Select(l => new SummaryFact("Поставщик отменил, не перезаказано", l)));
        // At most eight missed calls. Each line shows a shortened client name and the number when
        // present, then date and time, plus the call count when above one.
        foreach (var call in (await calls.MissedAsync()).Take(8))
            facts.Add(new("Не перезвонили", string.Join(", ",
                    new string?[] { call.ClientName is { Length: > 0 } name ? PersonNames.Short(name) : null, call.Call.Number }
                        .Where(t => !string.IsNullOrWhiteSpace(t)))
                + $": звонил(а) {call.Call.StartedAt:dd.MM} в {call.Call.StartedAt:HH:mm}"
                + (call.Times > 1 ? ", звонков " + call.Times.ToString(Ru) : "")));
        facts.AddRange(lists.Waiting.Select(l => new SummaryFact("Ждём запчасти", l)));
        facts.AddRange(lists.Deliveries.Select(l => new SummaryFact("Доставка", l)));
        facts.AddRange(lists.Stuck.Select(l => new SummaryFact("Зависло в работе", l)));
        // Only non-zero counts are added, so a quiet day adds no lines here.
        if (a.Differences > 0) facts.Add(new("Расхождения при пересменке", a.Differences.ToString(Ru)));
        if (a.ToOrder > 0) facts.Add(new("Нужно заказать", a.ToOrder.ToString(Ru) + " позиций"));
        return facts;
    }

    /// <summary>Пробует задание или правила администратора на текущих данных, не сохраняя их.
    /// <paramref name="key"/> — «rules» или имя задачи; <paramref name="text"/> — проверяемый текст.</summary>
    public async Task<SummaryText> TryAsync(string key, string text, MorningPart parts,
        CancellationToken cancel = default)
    {
        // Testing the shared rules uses the Chief task. Any other key must parse,
        // case-insensitively, as a SummaryTask, or Enum.Parse throws.
        var task = key == "rules" ? SummaryTask.Chief : Enum.Parse<SummaryTask>(key, true);
        IReadOnlyList<SummaryFact> facts;
        if (task == SummaryTask.Morning) facts = await MorningDataAsync(parts);
        else
        {
            var today = clock.Now.Date;
            // Non-morning tasks are tried on today and the six days before, compared with the
            // previous seven.
            facts = FactsOf(await reports.SummaryAsync(today.AddDays(-6), today), await AttentionAsync(),
                "последние 7 дней", "прошлые 7 дней");
            // Same extension as in WriteAsync, so a tried Burning text sees the same data it would
            // in use.
            if (task == SummaryTask.Burning)
            {
                var lists = await brief.MorningListsAsync();
                var all = new List<SummaryFact>(facts);
                all.AddRange(await WatchFactsAsync(lists, await AttentionAsync()));
                all.AddRange(GiveFacts(lists));
                facts = all;
            }
        }
        // The tested text replaces either the instruction or the rules; the other comes from the
        // stored prompts, or the defaults when none is stored.
        var instruction = key == "rules" ? await prompts.TextAsync(AiPromptService.KeyOf(task)) : text;
        var rules = key == "rules" ? text : await prompts.TextAsync("rules");
        // Unlike WriteAsync, the checked result is returned even when empty, and nothing is logged
        // or saved.
        return Check(await model.AskAsync(TaskFor(task, facts, instruction, rules), cancel), facts);
    }

    /// <summary>Переподписывает факты дня <paramref name="before"/> для утренней сводки:
    /// «Вчера: …» или «В последний рабочий день: …», текущие — «Сейчас: …»;
    /// впереди — строки с сегодняшней датой и с днём, к которому относятся итоги.</summary>
    public static IReadOnlyList<SummaryFact> MorningFacts(IReadOnlyList<SummaryFact> facts,
        DateTime before, DateTime today, string open)
    {
        // Yields "Вчера" only when the figures are for exactly the day before today.
        var day = before == today.AddDays(-1) ? "Вчера" : "В последний рабочий день";
        // The period line is dropped because the day line prepended below takes its place.
        return facts.Where(f => f.Caption is not "Период")
            .Select(f => f.Caption switch
            {
                "Запись на следующий день" => f with { Caption = "Сегодня по записи" },
                _ when Now.Contains(f.Caption) => f with { Caption = "Сейчас: " + f.Caption.Replace(" сейчас", "") },
                _ => f with { Caption = day + ": " + f.Caption.Replace(" за период", "") }
            })
            .Prepend(new SummaryFact(day, before.ToString("dddd, d MMMM", Ru)))
            .Prepend(new SummaryFact("Сегодня", today.ToString("dddd, d MMMM", Ru) + ", открытие в " + open))
            .ToList();
    }

    /// <summary>
    /// Converts kopecks to whole rubles with group separators, e.g. 1 260 000 kopecks → "12 600 ₽";
    /// the kopecks are rounded away by the format.
    /// </summary>
    private static string Rub(long kopecks) => (kopecks / 100m).ToString("#,0", Ru) + " ₽";

    /// <summary>
    /// Uses the minus sign U+2212 rather than a hyphen; zero has no sign. For example, 300 000
    /// kopecks in and 500 000 out gives "−2 000 ₽".
    /// </summary>
    private static string Signed(long kopecks) =>
        (kopecks > 0 ? "+" : kopecks < 0 ? "−" : "") + Rub(Math.Abs(kopecks));

    private static string Percent(long now, long was)
    {
        // No previous base means no percentage rather than a division by zero.
        if (was == 0) return "";
        // Relative change rounded to whole percent, e.g. 12 600 against 10 000 gives 26.
        var change = (int)Math.Round((now - was) * 100m / was, MidpointRounding.AwayFromZero);
        // A change that rounds to zero reads "без изменений".
        return change == 0 ? ", без изменений" : $", {(change > 0 ? "+" : "−")}{Math.Abs(change)} %";
    }
}
