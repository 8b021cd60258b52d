using System.Text.RegularExpressions;
using VelvoRix.Services.Ai;

namespace VelvoRix.Services.Maintenance;

/// <summary>
/// Разбор рекомендации ТО на отдельные работы и сопоставление их с каталогом работ.
///
/// Из рекомендации <b>убираются</b> слова-действия («заменить», «рекомендуется»),
/// и то, что осталось, сравнивается с названием работы. Стороны («задняя» и
/// «передняя», «левая» и «правая») сравниваются отдельно: корень у них общий,
/// но это разные детали.
/// </summary>
public static partial class RecommendationWorks
{
    /// <summary>
    /// Действия — их не сравнивают: «заменить тормозные колодки» и «замена
    /// масла» не должны считаться близкими.
    /// </summary>
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal)
    {
        "заменить", "замена", "замену", "замены", "замене",
        "менять", "поменять", "меняем",
        "поставить", "установить", "установка", "установку", "сделать", "выполнить",
        "провести", "произвести",
        "требуется", "требует", "нужно", "надо", "необходимо", "необходима", "необходим",
        "рекомендуется", "рекомендую", "рекомендовано", "советую",
        "срочно", "желательно", "очень", "также",
    };

    /// <summary>“Задняя тормозная колодка” и “передняя тормозная колодка” have
    /// the same stem, yet they are different parts.</summary>
    private static readonly (string One, string Other)[] Sides =
        [("передн", "задн"), ("лев", "прав"), ("верхн", "нижн"), ("наружн", "внутрен")];

    /// <summary>
    /// Режет рекомендацию на отдельные работы. Перечень из мастерской бывает сшит в одну
    /// строку, и каждый пункт в нём свой. Кусок без значимых слов работой не считается.
    /// </summary>
    public static IReadOnlyList<string> Split(string text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            return [];
        }

        List<string> parts = [];

        void Keep(string part)
        {
            if (Meaningful(part).Count > 0)
            {
                parts.Add(Tidy(part));
            }
        }

        var start = 0;
        for (var i = 0; i < value.Length; i++)
        {
            if (EndsWork(value, i))
            {
                Keep(value[start..i]);
                start = i + 1;
            }
        }

        Keep(value[start..]);

        return parts.Count == 0 ? [Tidy(value)] : parts;
    }

    /// <summary>Обрезает по краям пробелы и знаки препинания, тире тоже.</summary>
    private static string Tidy(string text) =>
        text.Trim(' ', '\t', '\r', '\n', ',', ';', ':', '.', '!', '…', '-', '–', '—');

    /// <summary>На каком месте кончается работа. Переносы строк, точка с запятой,
    /// восклицание и многоточие режут всегда, запятая и двоеточие — только когда
    /// они не между цифрами (“3,7”), точка — только в конце предложения, тире —
    /// только окружённое пробелами.</summary>
    private static bool EndsWork(string text, int i)
    {
        var number = i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]);

        switch (text[i])
        {
            case '\n' or '\r' or '!' or ';' or '…':
                return true;
            case ',' or ':':
                return !number;
            case '.':
                return EndsSentence(text, i);
            case '-' or '–' or '—':
                // Как знак тире, не черточка в слове: «УАЗ-69А».
                return i > 0 && i + 1 < text.Length && char.IsWhiteSpace(text[i - 1]) && char.IsWhiteSpace(text[i + 1]);
            default:
                return false;
        }
    }

    /// <summary>Точка кончает предложение в конце строки, после слова длиннее
    /// четырёх букв или перед не строчной буквой. Точка после сокращения перед
    /// строчной (“м.д. в обрезке”) пункт не делит.</summary>
    private static bool EndsSentence(string text, int i)
    {
        if (i + 1 == text.Length)
        {
            return true;
        }

        if (!char.IsWhiteSpace(text[i + 1]))
        {
            return false;
        }

        var next = i + 1;
        while (next < text.Length && char.IsWhiteSpace(text[next]))
        {
            next++;
        }

        var start = i;
        while (start > 0 && char.IsLetter(text[start - 1]))
        {
            start--;
        }

        var sentenceHeading = i - start > 4;

        return next == text.Length || sentenceHeading || !char.IsLower(text[next]);
    }

    /// <summary>Работы, к которым подошла рекомендация. Берутся работы, где совпало
    /// не меньше половины того, о чём просят; выше стоят те, где совпало больше,
    /// лишних слов меньше и название короче.</summary>
    public static List<T> Find<T>(IEnumerable<T> works, Func<T, string> name, string piece, int take = 12)
    {
        var want = Meaningful(piece);
        if (want.Count == 0)
        {
            return [];
        }

        // “Задний” или “левый” в рекомендации значит, что работа про другую
        // сторону не подходит, если своей стороны в ней нет.
        static bool Opposite(List<string> want, List<string> have)
        {
            bool Conflict(string asked, string against)
            {
                bool Has(List<string> words, string start) =>
                    words.Any(w => w.StartsWith(start, StringComparison.Ordinal));

                return Has(want, asked) && Has(have, against) && !Has(have, asked);
            }

            foreach (var (one, other) in Sides)
            {
                if (Conflict(one, other) || Conflict(other, one))
                {
                    return true;
                }
            }

            return false;
        }

        // Работа должна совпасть хотя бы по одному слову, которое не про сторону.
        var parts = want.Where(w => !Sides.Any(s => w.StartsWith(s.One, StringComparison.Ordinal)
                                                 || w.StartsWith(s.Other, StringComparison.Ordinal))).ToList();

        return works
            .Select(work => (work, have: Meaningful(name(work))))
            .Where(w => !Opposite(want, w.have)
                        && (parts.Count == 0 || parts.Any(x => w.have.Any(h => Same(h, x)))))
            .Select(w => (w.work,
                          hits: want.Count(x => w.have.Any(h => Same(h, x))),
                          extra: w.have.Count(h => !want.Any(x => Same(h, x)))))
            // Хотя бы половина запроса.
            .Where(w => w.hits > 0 && w.hits * 2 >= want.Count)
            .OrderByDescending(w => w.hits)
            .ThenBy(w => w.extra)
            .ThenBy(w => name(w.work).Length)
            .Take(take)
            .Select(w => w.work)
            .ToList();
    }

    /// <summary>Ключевые слова строки: буквы и цифры, от трёх знаков, а из двух —
    /// только заглавные сокращения. Слова-действия выкидываются.</summary>
    internal static List<string> Meaningful(string text) =>
        Word().Matches(text)
            .Select(m => m.Value)
            .Where(w => w.Length >= 3 || (w.Length == 2 && w.All(char.IsUpper)))
            .Select(w => w.ToLowerInvariant().Replace('ё', 'е'))
            .Where(w => !Actions.Contains(w))
            .Distinct()
            .ToList();

    /// <summary>Одно ли это слово: по умному поиску, по сокращению из трёх-четырёх
    /// букв или по общему началу у коротких слов.</summary>
    private static bool Same(string a, string b)
    {
        if (SmartSearchService.SameWord(a, b))
        {
            return true;
        }

        var (shorter, longer) = a.Length <= b.Length ? (a, b) : (b, a);

        if (shorter.Length is >= 3 and <= 4 && longer.StartsWith(shorter, StringComparison.Ordinal))
        {
            return true;
        }

        return longer.Length <= 6 && shorter.Length >= 4
                                  && string.CompareOrdinal(a, 0, b, 0, 3) == 0;
    }

    [GeneratedRegex(@"[\p{L}\p{Nd}]+")]
    private static partial Regex Word();
}
