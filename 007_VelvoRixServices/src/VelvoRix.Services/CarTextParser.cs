using System.Text.RegularExpressions;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>По скороговорке, как её говорят в мастерской, понять, какая это машина.</summary>
public sealed record CarGuess(string? Make,
    string? Model,
    int? Year,
    string? Plate,
    string? Vin,
    string? Color,
    string? Rest);

/// <summary>Марка из каталога вместе со списком её моделей.</summary>
public sealed record CatalogMake(string Name, IReadOnlyList<string> Models);

/// <summary>
/// Находильщик машины по той речи, какой её рассказывают клиенту.
/// <para>
/// «Тойота Камри 2019, белая, М777РУ, VIN...» — из такой строки достаём раму, номер, год,
/// марку с моделью и цвет; всё, что не разобрали, остаётся в хвосте.
/// </para>
/// </summary>
public static partial class CarTextParser
{
    /// <summary>VIN — семнадцать латинских букв и цифр без I, O и Q, не прилегающих к другим буквам и цифрам.</summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])[A-HJ-NPR-Za-hj-npr-z0-9]{17}(?![A-Za-z0-9])")]
    private static partial Regex VinText();

    /// <summary>
    /// Номер надо доставать до любого разбора слов: «М777РУ» — буква, три цифры, две буквы и,
    /// может быть, регион, а разбивка на слова его разваливает на куски.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d])[АВЕКМНОРСТУХABEKMHOPCTYX]\s?\d{3}\s?[АВЕКМНОРСТУХABEKMHOPCTYX]{2}(\s?\d{2,3})?(?![\p{L}\d])",
        RegexOptions.IgnoreCase)]
    private static partial Regex PlateText();

    /// <summary>
    /// Год — четыре цифры с 19 или 20 в начале; если за ним стоит «года», «год» или «г.»,
    /// это слово уходит вместе с ним.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)((?:19|20)\d\d)(?!\d)(?:\s*(?:года|год|г\.?)(?!\p{L}))?",
        RegexOptions.IgnoreCase)]
    private static partial Regex YearText();

    [GeneratedRegex(@"[\s,;]+")]
    private static partial Regex Words();

    /// <summary>
    /// По основе, а не по готовому слову: «чёрная», «чёрный», «чёрное» — это одно и то же, и без
    /// этого из скороговорки выпадал бы цвет.
    /// </summary>
    private static readonly string[] ColorStems =
    [
        "бел", "черн", "чёрн", "сер", "серебр", "син", "красн", "зелен", "зелён", "желт", "жёлт",
        "беж", "коричн", "оранж", "фиолет", "голуб", "золот", "бордо", "бордов", "вишн",
        "графит", "бирюз", "розов",
    ];

    public static CarGuess Parse(string? text, IReadOnlyList<CatalogMake> catalog, int thisYear)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new CarGuess(null, null, null, null, null, null, null);

        // Spaces at both ends leave room around matches at the very start or end; Words() drops
        // the empty pieces this produces.
        var rest = " " + text.Trim() + " ";

        // Сначала номер и раму: в них бывают цифры, которые иначе сойдут за год.
        var vin = TakeFirst(VinText(), ref rest,
            m => m.Value.Any(char.IsAsciiDigit) && m.Value.Any(char.IsAsciiLetter) ? SearchNormalizer.Vin(m.Value) : null);
        var plate = TakeFirst(PlateText(), ref rest, m => SearchNormalizer.Plate(m.Value));
        int? year = null;
        var yearText = TakeFirst(YearText(), ref rest, m =>
        {
            var value = int.Parse(m.Groups[1].Value);
            // Only 1950 to next year counts, e.g. with thisYear 2024, 2025 is kept and 2026 is
            // not. A rejected number stays in the text and can end up in Rest.
            return value >= 1950 && value <= thisYear + 1 ? m.Groups[1].Value : null;
        });
        if (yearText != null) year = int.Parse(yearText);

        var words = Words().Split(rest).Where(w => w.Length > 0).ToList();

        // Марка — от одного до трёх слов («Мерседес Бенц»): пробуем от длинного
        // названия к короткому, пока не совпадёт с каталогом.
        var names = catalog.Select(m => m.Name).ToList();
        string? make = null;
        string? guessedModel = null;
        // Only the first one to three words can be the make. It is removed only from the front, so
        // a make said later in the phrase is not found.
        for (var take = Math.Min(3, words.Count); take >= 1 && make == null; take--)
        {
            var phrase = string.Join(" ", words.Take(take));
            var hit = MakeOf(phrase, catalog, names);
            if (hit == null) continue;
            make = hit;
            words.RemoveRange(0, take);
        }

        if (make != null)
        {
            var models = catalog.First(m => m.Name == make).Models;
            // The model has to come straight after the make. The same longest-first search is
            // used, but only this make's models are tried.
            for (var take = Math.Min(3, words.Count); take >= 1 && guessedModel == null; take--)
            {
                var phrase = string.Join(" ", words.Take(take));
                var model = NameMatcher.Exact(models, phrase);
                if (model == null) continue;
                guessedModel = model;
                words.RemoveRange(0, take);
            }
        }
        else
        {
            // Марку не назвали, а модель есть в каталоге ровно у одной марки? Тогда марка от
            // этой модели, и переспрашивать «это какая марка?» не о чем.
            for (var take = Math.Min(3, words.Count); take >= 1 && guessedModel == null; take--)
            {
                var phrase = string.Join(" ", words.Take(take));
                var source = catalog
                    .Select(m => (m.Name, Model: NameMatcher.Exact(m.Models, phrase)))
                    .Where(m => m.Model != null)
                    .ToList();
                // If the phrase fits no make or more than one, try a shorter phrase. A shorter one
                // may still point to exactly one make.
                if (source.Count != 1) continue;
                make = source[0].Name;
                guessedModel = source[0].Model;
                words.RemoveRange(0, take);
            }
        }

        string? color = null;
        // The colour word can be anywhere among the words left, and the first match wins. The
        // length limit keeps long words that merely start with a stem from counting as a colour.
        var colorWord = words.FirstOrDefault(w => w.Length <= 14 &&
                                                  ColorStems.Any(s => w.StartsWith(s, StringComparison.CurrentCultureIgnoreCase)));
        if (colorWord != null)
        {
            color = colorWord.ToLowerInvariant();
            words.Remove(colorWord);
        }

        // Rest is null rather than empty when every word was used.
        return new CarGuess(make, guessedModel, year, plate, vin, color,
            words.Count == 0 ? null : string.Join(" ", words));
    }

    /// <summary>
    /// «Daewoo (ДЭУ)» ищут и по целому названию, и по каждой половине — а по транслиту узнают
    /// и написанное другими буквами.
    /// </summary>
    private static string? MakeOf(string said, IReadOnlyList<CatalogMake> catalog, IReadOnlyList<string> names)
    {
        var key = SearchNormalizer.Key(said);
        // An empty key would equal the key of any name with no usable characters, so it matches
        // nothing.
        if (key.Length == 0) return null;

        foreach (var m in catalog)
        {
            // brace > 0 skips names that start with '('. "Daewoo (ДЭУ)" is tried as "Daewoo
            // (ДЭУ)", "Daewoo " and "ДЭУ".
            var brace = m.Name.IndexOf('(');
            var parts = brace > 0 && m.Name.EndsWith(')')
                ? new[] { m.Name, m.Name[..brace], m.Name[(brace + 1)..^1] }
                : new[] { m.Name };
            if (parts.Any(p => SearchNormalizer.Key(p) == key || SearchNormalizer.Key(SearchNormalizer.Transliterate(p)) == key))
                return m.Name;
        }

        // Иначе — точное совпадение по названиям марок каталога.
        return NameMatcher.Exact(names, said);
    }

    /// <summary>
    /// Берём первое совпадение, которое подошло, и из строки выкидываем его, чтобы дальше не мешалось.
    /// </summary>
    private static string? TakeFirst(Regex regex, ref string rest, Func<Match, string?> accept)
    {
        foreach (Match match in regex.Matches(rest))
        {
            var value = accept(match);
            if (value == null) continue;
            // The match becomes a space so the words on each side do not merge into one. Returning
            // at once means the match indexes are never used on the changed string.
            rest = rest.Remove(match.Index, match.Length).Insert(match.Index, " ");
            return value;
        }
        return null;
    }

    /// <summary>
    /// Машину ищем сперва по VIN, потом по гос. номеру, потом по марке и модели.
    /// <para>
    /// VIN должен совпасть целиком; номер — с точностью до региона, которого может не быть.
    /// По марке и модели находим только если машина одна: из трёх «Renault Logan» выбирать должен
    /// оператор.
    /// </para>
    /// </summary>
    public static Car? Find(IReadOnlyList<Car> cars, CarGuess guess)
    {
        // Once a VIN is known, nothing else is tried, even if no car has that VIN.
        if (guess.Vin != null)
            return cars.FirstOrDefault(c => string.Equals(SearchNormalizer.Vin(c.Vin), guess.Vin, StringComparison.Ordinal));

        if (guess.Plate != null)
            return cars.FirstOrDefault(c =>
            {
                var plate = SearchNormalizer.Plate(c.PlateNumber);
                // Either plate may be the other plus a region, so matching works by prefix in both
                // directions.
                return plate != null && (plate.StartsWith(guess.Plate, StringComparison.Ordinal) ||
                                         guess.Plate.StartsWith(plate, StringComparison.Ordinal));
            });

        // With no make there is nothing to search. A model is only guessed together with a make.
        var found = guess.Make == null ? [] : cars.Where(c => SearchNormalizer.Key(c.Make) == SearchNormalizer.Key(guess.Make)).ToList();
        if (guess.Model != null)
            found = found.Where(c => SearchNormalizer.Key(c.Model) == SearchNormalizer.Key(guess.Model)).ToList();

        // Two or more cars count as no answer.
        return found is [{ } single] ? single : null;
    }
}
