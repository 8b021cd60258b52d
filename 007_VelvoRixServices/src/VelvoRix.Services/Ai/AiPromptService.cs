using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Ai;

/// <summary>Одна настройка, которую можно менять под себя: ключ, подпись, пояснение и стоящий по умолчанию текст.</summary>
public sealed record AiPromptDef(string Key, string Title, string Hint, string Default);

/// <summary>
/// Служебные тексты для модели, которые можно менять под себя — кнопка «Восстановить» возвращает первоначальный.
/// В настройках — только изменённый текст: совпадающий с текстом по умолчанию хранится пустой строкой.
/// </summary>
public sealed class AiPromptService(SettingsService settings)
{
    /// <summary>Общие правила письма: как писать и чего не делать.</summary>
    public const string Rules = "rules";

    /// <summary>Задание, по которому модель пишет фразы к работам прайса.</summary>
    public const string Phrases = "phrases";
    /// <summary>По которому из надиктованной фразы достаётся запись на ремонт: клиент, машина, причина.</summary>
    public const string Voice = "voice";
    /// <summary>По которому из надиктованной фразы достаётся наряд: клиент, машина, жалоба, работы.</summary>
    public const string VoiceOrder = "voice-order";

    /// <summary>Разделы утренней сводки по умолчанию.</summary>
    public const MorningPart DefaultParts = MorningPart.Give | MorningPart.Watch;

    /// <summary>Все тексты, которые можно менять.</summary>
    public static readonly IReadOnlyList<AiPromptDef> All =
    [
        new(KeyOf(SummaryTask.Morning), "Утренняя сводка", "Что написать на Главной перед открытием.", SummaryTextService.DefaultInstruction(SummaryTask.Morning)),
        new(KeyOf(SummaryTask.Chief), "Итоги для старшего", "Кнопка в окне «Сводка».", SummaryTextService.DefaultInstruction(SummaryTask.Chief)),
        new(KeyOf(SummaryTask.Accountant), "Для бухгалтера", "Кнопка в окне «Сводка».", SummaryTextService.DefaultInstruction(SummaryTask.Accountant)),
        new(KeyOf(SummaryTask.Burning), "Что горит", "Кнопка в окне «Сводка».", SummaryTextService.DefaultInstruction(SummaryTask.Burning)),
        new(Rules, "Общие правила письма", "Действуют во всех заданиях выше: как писать и чего не делать.",
            "Пиши по-русски, просто, как говорят в сервисе. Числа пиши ровно как в данных — с пробелами и «₽», не округляй, не складывай и не пересчитывай. Не придумывай того, чего нет в данных. Не путай, к чему относится число (наряды — не мастера и не машины на записи); чего нет в данных — того нет, не пиши о нём. Без общих слов и оценок, которых не видно из данных."),
        new(Voice, "Запись голосом",
            "Что модель берёт из надиктованного: клиент, машина, причина. Дату, время и телефон считает программа.",
            "Мастер автосервиса надиктовал запись клиента на ремонт. Выпиши из его слов: client — фамилия или имя клиента, как сказано; car — машина: марка, модель, номер, как сказано; reason — зачем едет: работа или жалоба, короткой фразой, как сказано. Дату, время и телефон не выписывай. Чего не сказано, оставь пустым. Ничего не добавляй от себя."),
        new(VoiceOrder, "Наряд голосом",
            "Что модель берёт из надиктованного: клиент, машина, жалоба, работы. Пробег считает сама программа, работы ищутся в прайсе.",
            """
            Мастер автосервиса надиктовал заказ-наряд. Выпиши из его слов: client — фамилия клиента, если названа; car — марка, модель или госномер, как сказано; complaint — на что жалуется клиент, что не так с машиной, как сказано; works — работы, которые мастер называет сделать, каждая работа отдельной строкой, как сказано. «Заменить масло и фильтр» — это две работы: «заменить масло», «заменить фильтр». Жалобу в работы не переноси. Пробег не пиши. Чего не сказано, оставь пустым. Ничего не добавляй от себя.

            Пример: «Сидоров, Логан, пробег 90 тысяч, стучит спереди справа, поменять масло и свечи» → {"client":"Сидоров","car":"Логан","complaint":"стучит спереди справа","works":["поменять масло","поменять свечи"]}
            """),
        new(Phrases, "Как называют работы",
            "Для обучения поиска: какие фразы модель пишет к каждой работе прайса.",
            "Программа автосервиса ищет работы прайса по словам клиентов и мастеров. Для каждой работы напиши 8 разных фраз, 2–5 слов, как люди говорят об этой работе: что слышит или замечает клиент («скрипят тормоза», «тянет вправо»), разговорное название («кондей», «сайленты»), короткая запись мастера («колодки пер», «масло+фильтр»). Фразы не должны повторять друг друга и название работы. Только то, что относится именно к этой работе.\n\n" +
            "Пример. Работа: Замена передних тормозных колодок.\n" +
            "Фразы: скрипят тормоза спереди; колодки пер; стёрлись колодки; свистит при торможении; передние колодки менять; тормоза пищат; плохо тормозит; колодки перед"),
    ];

    public static string KeyOf(SummaryTask task) => task.ToString().ToLowerInvariant();

    /// <summary>Описание настройки по её ключу.</summary>
    public static AiPromptDef Def(string key) => All.First(p => p.Key == key);

    private static string Setting(string key) => "Ai.Prompt." + key;

    /// <summary>Текст, по которому сейчас работает программа: записанный мастером, если есть, иначе стоящий по умолчанию.</summary>
    public async Task<string> TextAsync(string key)
    {
        var stored = await settings.GetAsync(Setting(key));
        // Пустое — текст по умолчанию.
        return stored is { Length: > 0 } && !string.IsNullOrWhiteSpace(stored) ? stored : Def(key).Default;
    }

    /// <summary>Изменён ли текст (для подсветки, что настройка изменена).</summary>
    public async Task<bool> IsChangedAsync(string key) => await TextAsync(key) != Def(key).Default;

    /// <summary>Пустое или совпадающее с текстом по умолчанию сохраняется пустой строкой.</summary>
    public Task SaveAsync(string key, string text)
    {
        var good = text?.Trim() ?? "";
        return settings.SetAsync(Setting(key), good == Def(key).Default.Trim() ? "" : good);
    }

    /// <summary>Какие разделы идут в утреннюю сводку.</summary>
    public async Task<MorningPart> MorningPartsAsync()
    {
        var stored = await settings.GetAsync("Ai.MorningParts");
        return int.TryParse(stored, out var value) ? (MorningPart)value : DefaultParts;
    }

    /// <summary>Сохраняет разделы утренней сводки.</summary>
    public Task SaveMorningPartsAsync(MorningPart parts) => settings.SetAsync("Ai.MorningParts", ((int)parts).ToString());
}
