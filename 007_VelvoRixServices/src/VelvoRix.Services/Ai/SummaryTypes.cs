namespace VelvoRix.Services.Ai;

/// <summary>Какой текст пишет модель по числам программы.</summary>
public enum SummaryTask
{
    /// <summary>Утренняя сводка на Главной: дела на день.</summary>
    Morning,

    /// <summary>Итоги для руководителя.</summary>
    Chief,

    /// <summary>Деньги — для бухгалтера.</summary>
    Accountant,

    /// <summary>Что требует внимания прямо сейчас.</summary>
    Burning,
}

/// <summary>Как подсветить число сводки.</summary>
public enum SummaryTone
{
    Plain,
    Good,
    Warning,
    Bad,
}

/// <summary>Разделы утренней сводки.</summary>
[Flags]
public enum MorningPart
{
    /// <summary>
    /// Flags: sections combine with |, e.g. Give | Record = 5. Zero means no section at all.
    /// </summary>
    None = 0,

    /// <summary>Кого выдать и кто должен.</summary>
    Give = 1,

    /// <summary>Что отслеживать: отменённое поставщиком, звонки, запчасти, зависшее.</summary>
    Watch = 2,

    /// <summary>Кто приедет сегодня по записи.</summary>
    Record = 4,

    /// <summary>Итоги последнего рабочего дня.</summary>
    Yesterday = 8,
}

/// <summary>Один факт для модели: подпись и значение, как их посчитала программа.</summary>
public sealed record SummaryFact(string Caption, string Value)
{
    /// <summary>
    /// Gives the text "Caption: Value", e.g. a caption "Выдать" and value "3" become "Выдать: 3".
    /// </summary>
    public override string ToString() => $"{Caption}: {Value}";
}

/// <summary>Сколько того, что требует внимания: расхождений, отменённого поставщиком, пропущенных звонков и что заказать.</summary>
public sealed record SummaryAttention(int Differences, int Cancelled, int Missed, int ToOrder);

/// <summary>Текст модели: оставленные предложения и сколько выброшено проверкой чисел.</summary>
public sealed record SummaryText(IReadOnlyList<string> Sentences, int Dropped);

/// <summary>Утренняя сводка дня <paramref name="Date"/>: когда и каким компьютером написана.</summary>
public sealed record MorningSummary(DateTime Date, IReadOnlyList<string> Sentences, int Dropped, DateTime At, string Pc);
