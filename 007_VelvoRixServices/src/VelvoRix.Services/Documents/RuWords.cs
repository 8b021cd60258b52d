/*
 * Spells money amounts out in Russian words. Money splits a kopeck total into rubles and kopecks,
 * spells the rubles through Number and keeps the kopecks as two digits. Number walks the value in
 * three-digit groups from the lowest, spells each group with Chunk and appends the group name
 * chosen by Plural. For example, 120050 kopecks gives 1200 rubles and 50 kopecks, which becomes
 * «Одна тысяча двести рублей 50 копеек».
 */
namespace VelvoRix.Services.Documents;

// Сумма прописью: 120 500,50 → «Сто двадцать тысяч пятьсот рублей 50 копеек».
public static class RuWords
{
    private static readonly string[] Hundreds =
        ["", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот"];

    private static readonly string[] Tens =
        ["", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто"];

    private static readonly string[] Teens =
        ["десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать"];

    private static readonly string[] UnitsMale =
        ["", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять"];

    private static readonly string[] UnitsFemale =
        ["", "одна", "две", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять"];

    public static string Money(long kopecks)
    {
        // The sign is recorded and stripped first, so the division and remainder below work on a
        // non-negative value.
        var negative = kopecks < 0 ? "минус " : "";
        kopecks = Math.Abs(kopecks);

        var rub = kopecks / 100;
        var kop = kopecks % 100;

        var result = negative + Number(rub) + " " + Plural(rub, "рубль", "рубля", "рублей")
                     + $" {kop:00} " + Plural(kop, "копейка", "копейки", "копеек");
        // Only the first character is upper-cased, whether it starts the number or the minus word.
        return char.ToUpperInvariant(result[0]) + result[1..];
    }

    public static string Number(long value, bool female = false)
    {
        // Zero has no non-empty group, so the loop would return an empty string; zero is therefore
        // answered directly.
        if (value == 0)
            return "ноль";

        var parts = new List<string>();

        // Группы по тысяче: единицы · тысячи · миллионы · миллиарды · триллионы.
        var forms = new[]
        {
            ("", "", ""),
            ("тысяча", "тысячи", "тысяч"),
            ("миллион", "миллиона", "миллионов"),
            ("миллиард", "миллиарда", "миллиардов"),
            ("триллион", "триллиона", "триллионов"),
        };

        // Groups are inserted at the front, so the highest group comes first. All-zero groups are
        // skipped, so 1000000 gives «один миллион» with no thousands word. The loop stops after
        // five groups.
        for (var scale = 0; value > 0 && scale < forms.Length; scale++, value /= 1000)
        {
            var chunk = (int)(value % 1000);
            if (chunk == 0)
                continue;

            var (one, few, many) = forms[scale];
            // Тысячи — женский род («одна тысяча»), остальные — мужской.
            var word = Chunk(chunk, scale == 1 || female && scale == 0);
            if (scale > 0)
                word += " " + Plural(chunk, one, few, many);
            parts.Insert(0, word);
        }

        return string.Join(" ", parts);
    }

    private static string Chunk(int value, bool female)
    {
        // Chunk expects 0–999 and drops empty entries at the end. For example, 215 gives «двести»
        // and then Teens[5], «двести пятнадцать», and 40 gives only «сорок».
        var parts = new List<string> { Hundreds[value / 100] };
        var rest = value % 100;
        if (rest >= 10 && rest < 20)
            parts.Add(Teens[rest - 10]);
        else
        {
            parts.Add(Tens[rest / 10]);
            parts.Add(female ? UnitsFemale[rest % 10] : UnitsMale[rest % 10]);
        }

        return string.Join(" ", parts.Where(w => w.Length > 0));
    }

    // 1 рубль, 2 рубля, 5 рублей — с учётом 11–14.
    public static string Plural(long value, string one, string few, string many)
    {
        // Only the last two digits count. 112 falls into 11–14 and takes many, 21 takes one, and
        // 1003 leaves n = 3 and takes few.
        var n = Math.Abs(value) % 100;
        if (n is >= 11 and <= 14)
            return many;
        return (n % 10) switch
        {
            1 => one,
            >= 2 and <= 4 => few,
            _ => many,
        };
    }
}
