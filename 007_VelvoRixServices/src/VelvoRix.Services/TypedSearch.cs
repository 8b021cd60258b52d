namespace VelvoRix.Services;

using System.Linq.Expressions;
using System.Reflection;
using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Поиск по тексту, который набрали.
///
/// Сначала ищем как набрано. Если ничего не вышло, переводим ввод,
/// как если бы его набрали, забыв сменить раскладку:
/// <c>пассат</c> становится <c>gfccfn</c>, а <c>cbax</c> — <c>сшфч</c>.
/// </summary>
public static class TypedSearch
{
    /// <summary>
    /// Both strings have 33 characters and are aligned by key: index i in one is the same key as
    /// index i in the other. Edit them only together.
    /// </summary>
    private const string EnglishKeys = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`";
    private const string RussianKeys = "йцукенгшщзхъфывапролджэячсмитьбюё";

    /// <summary>
    /// Переводит ввод в другую раскладку посимвольно.
    /// Прописные и строчные сводит к строчным: в запросе регистр не значим.
    /// </summary>
    public static string SwapLayout(string text)
    {
        var swapped = new System.Text.StringBuilder(text.Length);
        // Lowercase first, because the tables hold only lowercase letters and an uppercase letter
        // would pass through unswapped.
        var lower = text.ToLowerInvariant();

        for (var i = 0; i < lower.Length; i++)
        {
            var ch = lower[i];
            // A character in neither table, such as a digit or a space, is copied as is.
            var inEnglish = EnglishKeys.IndexOf(ch);
            var inRussian = RussianKeys.IndexOf(ch);

            swapped.Append(
                inEnglish >= 0 ? RussianKeys[inEnglish] :
                inRussian >= 0 ? EnglishKeys[inRussian] : ch);
        }

        return swapped.ToString();
    }

    /// <summary>
    /// Вариант запроса в другой раскладке, если он отличается от набранного.
    /// Если переводить нечего, возвращается <c>null</c>.
    /// </summary>
    public static string? Swapped(string? text)
    {
        var typed = text?.Trim();
        if (string.IsNullOrEmpty(typed))
            return null;

        var other = SwapLayout(typed);
        // Null when nothing changes, e.g. "2019" swaps to itself, so callers skip a repeat search.
        return string.Equals(other, typed,
            StringComparison.OrdinalIgnoreCase) ? null : other;
    }

    /// <summary>
    /// Фильтрует уже загруженный список по тексту, который набрали.
    /// Сначала как есть; если ничего не нашлось, — по тому же списку
    /// переводом в другую раскладку.
    /// </summary>
    public static List<T> Filter<T>(
        IEnumerable<T> items, string? text,
        Func<T, string, bool> matches)
    {
        // Materialised once because it may be filtered twice; an empty or null text returns every
        // item.
        IReadOnlyCollection<T> all = items as IReadOnlyCollection<T>
                                     ?? items.ToList();
        var typed = text?.Trim();
        if (string.IsNullOrEmpty(typed))
            return all.ToList();

        var found = all.Where(item => matches(item, typed)).ToList();
        if (found.Count > 0)
            return found;

        // If the swap gives no other text, the empty first result is returned.
        return Swapped(typed) is { } other
            ? all.Where(item => matches(item, other)).ToList()
            : found;
    }

    /// <summary>
    /// То же для поиска в базе: сначала как напечатали, и если ничего,
    /// то переводом в другую раскладку.
    /// </summary>
    public static async Task<List<T>> FirstFoundAsync<T>(
        string? text, Func<string?, Task<List<T>>> search)
    {
        // search receives the text untrimmed and possibly null, and is called at most twice.
        var found = await search(text);
        if (found.Count > 0)
            return found;

        return Swapped(text) is { } other
            ? await search(other)
            : found;
    }

    /// <summary>
    /// Содержит ли поле набранный текст без учёта регистра.
    /// </summary>
    public static bool Has(string? field, string search)
        => field?.Contains(search, StringComparison.CurrentCultureIgnoreCase)
           ?? false;

    /// <summary>
    /// Ключи для поиска: полный вид запроса (<see cref="SearchNormalizer.QueryKey"/>)
    /// плюс ключи названий машин, близких к набранному слову.
    /// </summary>
    public static List<string> Keys(string? text, IEnumerable<string> carNames)
    {
        var query = SearchNormalizer.QueryKey(text);
        if (query.Length == 0)
            return new List<string>();

        var keys = new List<string> { query };
        // Names are matched only for queries of three or more characters that are not all digits;
        // otherwise only the query key is returned.
        if (query.Length >= 3
            && !query.All(char.IsAsciiDigit))
            foreach (var name in carNames.Distinct())
                if (NameMatcher.Score(name, text) is { } score and <= 2)
                {
                    var nameKey = SearchNormalizer.Key(name);
                    if (!string.IsNullOrEmpty(nameKey) && !keys.Contains(nameKey))
                        keys.Add(nameKey);
                }
        return keys;
    }

    /// <summary>
    /// Марки и модели машин из базы, без повторов и пустых значений.
    /// </summary>
    public static async Task<List<string>> CarNamesAsync(AppDbContext db)
    {
        var pairs = await db.Cars.AsNoTracking()
            .Select(c => new { c.Make, c.Model })
            .Distinct().ToListAsync();

        return pairs.Select(c => c.Make)
            .Concat(pairs.Select(c => c.Model ?? ""))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Вхождение любого из ключей в поле через
    /// <see cref="DbFunctionsExtensions.Like(DbFunctions, string, string)"/>.
    /// Без ключей запрос возвращается как есть.
    /// </summary>
    public static IQueryable<T> WhereLikeAny<T>(
        this IQueryable<T> query,
        Expression<Func<T, string?>> field, IReadOnlyCollection<string> keys)
    {
        var functions = Expression.Property(null, typeof(EF), nameof(EF.Functions));
        Expression? filter = null;
        foreach (var key in keys)
        {
            var pattern = "%" + key + "%";
            // Captured in a closure so EF Core sends the pattern as a query parameter; each loop
            // pass has its own variable.
            Expression<Func<string>> patternParameter = () => pattern;
            var piece = Expression.Call(LikeMethod, functions, field.Body, patternParameter.Body);
            // Keys are joined with OR: a row is kept if any key matches.
            filter = filter is null ? piece : Expression.OrElse(filter, piece);
        }
        return filter is null
            ? query
            : query.Where(Expression.Lambda<Func<T, bool>>(filter, field.Parameters));
    }

    private static readonly MethodInfo LikeMethod =
        typeof(DbFunctionsExtensions).GetMethod(nameof(DbFunctionsExtensions.Like), new[]
            { typeof(DbFunctions), typeof(string), typeof(string) })!;
}
