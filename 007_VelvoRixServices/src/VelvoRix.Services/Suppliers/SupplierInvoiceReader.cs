namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Счёт поставщика в xlsx. Каждый поставщик ведёт его по-своему: «Артикул» или «Номер детали»,
/// «Производитель» или «Изготовитель», цена за штуку «Цена» или «Цена, руб. без НДС». Заголовок ищем
/// по смыслу, а не по раскладке.
/// </summary>
public static partial class SupplierInvoiceReader
{
    /// <summary>Ширина колонки, на которой в выгрузке режется полное наименование.</summary>
    private const int WrapWidth = 40;

    /// <summary>
    /// Берёт первый лист, на котором нашлась таблица товаров.
    /// </summary>
    public static SupplierInvoice Read(string path)
    {
        var file = Path.GetFileName(path);

        foreach (var rows in ExcelSheets.Read(path))
            if (Parse(rows, file) is { } invoice) return invoice;

        throw new ServiceException(
            $"В файле «{file}» не нашлась таблица товаров — строка с колонками " +
            "«Артикул» или «Наименование», «Кол.» и «Цена» или «Сумма». Если это счёт поставщика, " +
            "пришлите файл разработчику.");
    }

    /// <summary>Разбор уже прочитанного листа; null — если таблицы товаров на нём нет.</summary>
    internal static SupplierInvoice? Parse(IReadOnlyList<object?[]> rows, string fileName)
    {
        var header = -1;
        Columns? columns = null;
        for (var i = 0; i < rows.Count && columns is null; i++)
            if (HeaderOf(rows[i]) is { } found) (header, columns) = (i, found);
        if (columns is null) return null;

        var items = new List<SupplierOrderLine>();
        var endRow = rows.Count;
        for (var i = header + 1; i < rows.Count; i++)
        {
            var row = rows[i];
            if (IsTotals(row)) { endRow = i; break; }
            if (HeaderOf(row) is not null) continue; // повтор шапки на следующей странице

            // Количество числом и артикул или наименование обязательны: колонтитул, подпись и сведения
            // о доставке тоже идут строками.
            if (Number(Cell(row, columns.Quantity)) is not > 0) continue;
            var article = Text(Cell(row, columns.Article));
            var complete = JoinName(Text(Cell(row, columns.Name)));
            if (article is null && complete is null) continue;

            var brand = Text(Cell(row, columns.Brand));
            var quantity = Stock.Qty.FromUnits(Number(Cell(row, columns.Quantity))!.Value);
            // A positive cell value can still convert to a quantity of zero or less. Such a row is
            // dropped.
            if (quantity <= 0) continue;
            long? price = Number(Cell(row, columns.Price)) is { } rubles ? Kopecks(rubles) : null;
            if (Number(Cell(row, columns.Sum)) is { } sumRubles)
            {
                var sum = Kopecks(sumRubles);
                // Recompute the price from the row sum when there is no price, or when quantity
                // times price misses the sum by more than 100 kopecks (one ruble). For example, a
                // quantity of 3 and a sum of 100.00 gives 10000 / 3, so the price becomes 3333
                // kopecks. The divisor is the raw cell number, not the converted quantity.
                if (price is null || Math.Abs(Stock.Qty.Sum(quantity, price.Value) - sum) > 100)
                    price = (long)Math.Round((decimal)sum / Number(Cell(row, columns.Quantity))!.Value,
                        MidpointRounding.AwayFromZero);
            }

            // With no name column value, the article doubles as the name.
            var name = CleanName(complete ?? article!, article, brand);

            items.Add(new SupplierOrderLine(
                article ?? "",
                brand,
                name,
                quantity,
                price ?? 0,
                null,
                false,
                false,
                null));
        }

        // A header row with no product rows under it yields null, so Read moves on to the next
        // sheet.
        if (items.Count == 0) return null;

        // Номер документа, его дата и поставщик идут надписями над таблицей.
        string? number = null, flags = null, buyer = null, supplierInn = null;
        DateTime? date = null;
        for (var r = 0; r < header; r++)
        {
            var texts = rows[r].OfType<string>().Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            foreach (var title in texts)
            {
                if (number is null && DocumentRegex().Match(title) is { Success: true } doc)
                {
                    number = doc.Groups["number"].Value;
                    date = Date(doc.Groups["date"].Value);
                    // The text before «№» becomes the document kind, with trailing separators
                    // removed. If it is empty, «Счёт поставщика» is used instead.
                    flags = Collapse(doc.Groups["kind"].Value).TrimEnd(' ', ',', '-');
                }
            }

            // The label cell must be short, so a long sentence that merely starts with the word is
            // not taken as a label. The supplier is the next non-empty text cell in the same row.
            var supplier = texts.FindIndex(t => Normal(t) is var n
                && (n.StartsWith("поставщик") || n.StartsWith("продавец")) && n.Length < 20);
            if (buyer is null && supplier >= 0 && supplier + 1 < texts.Count)
            {
                var text = texts[supplier + 1];
                // The name is the text before the first comma.
                buyer = Collapse(text.Split(',')[0]);
                // An INN is 10 or 12 digits that are not followed by another digit.
                supplierInn = InnRegex().Match(text) is { Success: true } m ? m.Groups["inn"].Value : null;
            }
        }

        // With no number in the header, fall back to the first run of four or more digits in the
        // file name, then to the bare file name.
        number ??= FileNumberRegex().Match(fileName) is { Success: true } digits
            ? digits.Value
            : Path.GetFileNameWithoutExtension(fileName);

        long delivery = 0;
        long? payable = null, rowsTotal = null;

        // The scan starts at the totals row. Without such a row, endRow is rows.Count, so delivery
        // stays 0 and Total stays null.
        for (var i = endRow; i < rows.Count; i++)
        {
            // The row's label is its first non-empty text cell, and its amount is the rightmost
            // number.
            var first = rows[i].OfType<string>().Select(Normal).FirstOrDefault(t => t.Length > 0);
            if (first is null) continue;

            var total = LastNumber(rows[i]);
            if (total is null) continue;
            var value = Kopecks(total.Value);

            // If several delivery rows appear, the last one wins.
            if (first.StartsWith("стоимость доставки") || first.StartsWith("доставка")) delivery = value;
            else if (first.StartsWith("всего к оплате")) payable = value;
            else if (first.StartsWith("итого")) rowsTotal ??= value;
        }

        var invoice = new SupplierOrder(
            number,
            date,
            flags is { Length: > 0 } f ? f : "Счёт поставщика",
            items,
            fileName,
            delivery,
            0);

        // «Всего к оплате» важнее первой строки «Итого».
        return new SupplierInvoice(invoice, SupplierName: buyer, SupplierInn: supplierInn,
            Total: payable ?? rowsTotal);
    }

    /// <summary>
    /// Шапка таблицы — строка, где есть количество, артикул или наименование и цена или сумма.
    /// </summary>
    private static Columns? HeaderOf(object?[] row)
    {
        int? article = null, brand = null, name = null, quantity = null, price = null, sum = null;
        var priceRank = -1;
        var sumRank = -1;

        for (var i = 0; i < row.Length; i++)
        {
            if (row[i] is not string raw) continue;
            // Normal lowercases with the ru-RU culture and maps ё to е, so «с учётом НДС» matches
            // the «с учетом ндс» check.
            var title = Normal(raw);
            // Cells longer than 60 characters are running text, not column titles.
            if (title is null || title.Length is 0 or > 60) continue;

            // Branch order matters, because a title goes to the first branch it matches. Article,
            // brand, quantity and name keep their first column. A sum title that mentions НДС
            // without a with/without marker, such as «сумма ндс», is the tax amount and is
            // skipped.
            if (title.StartsWith("артикул") || title.Contains("каталожн") || title.StartsWith("номер детали")
                || title.StartsWith("код производителя")) article ??= i;
            else if (title.StartsWith("производ") || title.StartsWith("бренд") || title.StartsWith("марка")
                || title.StartsWith("изготовител") || title == "фирма") brand ??= i;
            else if (title.StartsWith("кол")) quantity ??= i;
            else if (title.StartsWith("цена")) TakeBest(ref price, ref priceRank, i, title);
            else if ((title.StartsWith("сумма") || title.StartsWith("стоимость"))
                     && !(title.Contains("ндс") && TaxRank(title) == 1)) TakeBest(ref sum, ref sumRank, i, title);
            else if (title.StartsWith("товар") || title.StartsWith("наименован") || title.StartsWith("название")
                     || title.StartsWith("описание")) name ??= i;
        }

        // && binds tighter than ||. A header needs quantity, plus article or name, plus price or
        // sum.
        if (quantity is null || article is null && name is null
            || price is null && sum is null) return null;
        return new Columns(article, brand, name, quantity.Value, price, sum);
    }

    /// <summary>
    /// Из нескольких колонок цены или суммы берём ту, у которой признак НДС старше:
    /// «с НДС» раньше колонки без признака, а та — раньше «без НДС». При равенстве остаётся первая.
    /// </summary>
    internal static void TakeBest(ref int? column, ref int rank, int c, string title)
    {
        var found = TaxRank(title);
        // Rank starts at -1, so the first matching column is always taken, and a tie keeps the
        // earlier one. For example, «Цена без НДС» (0), then «Цена» (1), then «Цена с НДС» (2):
        // each one replaces the one before.
        if (found <= rank) return;
        column = c;
        rank = found;
    }

    /// <summary>
    /// Признак налога в названии колонки: 0 — без НДС, 2 — с НДС, 1 — не указан.
    /// </summary>
    private static int TaxRank(string title) =>
        title.Contains("без ндс") ? 0 : title.Contains("с ндс") || title.Contains("с учетом ндс")
            || title.Contains("включая ндс") ? 2 : 1;

    /// <summary>Строка итогов — на ней таблица товаров кончается.</summary>
    private static bool IsTotals(object?[] row) =>
        row.OfType<string>().Select(Normal).Any(t => t.StartsWith("итого")
            || t.StartsWith("всего к оплате") || t.StartsWith("всего наименований"));

    private static object? Cell(object?[] row, int? column) =>
        column is { } c && c < row.Length ? row[c] : null;

    /// <summary>
    /// A leading apostrophe is stripped. Whole numbers print without a fraction, so an article
    /// stored as 12345.0 reads as "12345".
    /// </summary>
    private static string? Text(object? value) => value is string s && s.Trim().TrimStart('\'').Trim() is { Length: > 0 } t ? t
        : value is double d ? d.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture)
        : value is int or long or decimal ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;

    private static decimal? Number(object? value) =>
        value switch
        {
            double d when double.IsNaN(d) || double.IsInfinity(d) => null,
            double d => (decimal)d,
            int or long or decimal => Convert.ToDecimal(value!, System.Globalization.CultureInfo.InvariantCulture),
            string s => SupplierParsing.Number(s),
            _ => null,
        };

    /// <summary>Последнее число в строке — в строках итогов это и есть сумма.</summary>
    private static decimal? LastNumber(object?[] row) => row.Select(Number).LastOrDefault(n => n is not null);

    /// <summary>
    /// Midpoints round away from zero: 12.345 rubles gives 1234.5, which becomes 1235 kopecks.
    /// </summary>
    private static long Kopecks(decimal rubles) => (long)Math.Round(rubles * 100, MidpointRounding.AwayFromZero);

    private static string Normal(string text) => Collapse(text).ToLower(Ru).Replace('ё', 'е');

    private static string Collapse(string text) => SpacesRegex().Replace(text, " ").Trim();

    /// <summary>
    /// Полное наименование режется на ширине колонки и приходит с переносами строк. Строка ровно на
    /// ширину колонки — разрыв посреди слова, и пробел не нужен; иначе части склеиваются через пробел.
    /// </summary>
    internal static string? JoinName(string? text)
    {
        if (text is null) return null;
        var lines = text.Replace("\r", "").Split('\n');
        var joined = new System.Text.StringBuilder(lines[0]);
        for (var i = 1; i < lines.Length; i++)
        {
            // A line exactly WrapWidth long was cut mid-word, so the next piece is glued on
            // without a space.
            if (lines[i - 1].Length != WrapWidth && joined.Length > 0
                && joined[^1] != ' ' && !lines[i].StartsWith(' '))
                joined.Append(' ');
            joined.Append(lines[i]);
        }
        var result = Collapse(joined.ToString());
        return result.Length > 0 ? result : null;
    }

    /// <summary>
    /// Срезает с конца наименования бренд и артикул, если поставщик дописал их туда. Если от имени
    /// почти ничего не осталось, возвращает его как было.
    /// </summary>
    internal static string? CleanName(string name, string? article, string? brand)
    {
        var tail = new List<string?> { brand, article, article is null ? null : $"({article})" }
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!).ToList();

        var result = name;
        var trimmed = true;
        // Repeat until nothing more is cut. "Filter A12, BRD" with article A12 and brand BRD loses
        // "BRD", then "A12", and leaves "Filter".
        while (trimmed)
        {
            trimmed = false;
            foreach (var part in tail)
            {
                if (result.Length <= part.Length
                    || !result.EndsWith(part, StringComparison.OrdinalIgnoreCase)) continue;

                // Срезаем только целое слово: перед хвостом не должно быть буквы или цифры.
                var boundary = result[^(part.Length + 1)];
                // Cut whole words only, so "XA12" keeps its "A12".
                if (char.IsLetterOrDigit(boundary)) continue;

                result = result[..^part.Length].TrimEnd(' ', ',', '-', '/');
                trimmed = true;
            }
        }

        // If fewer than 3 characters remain, or only a brand or article remains, the original name
        // is returned.
        return result.Length >= 3 && !tail.Any(t => result.Equals(t, StringComparison.OrdinalIgnoreCase))
            ? result
            : name;
    }

    /// <remarks>Дата в шапке — словами («27 ноября 2025») или числами («25.07.2025»).</remarks>
    private static DateTime? Date(string text)
    {
        text = Collapse(text);
        return DateTime.TryParseExact(text, ["d MMMM yyyy", "dd MMMM yyyy"], Ru,
                   System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed)
            ? parsed
            : SupplierParsing.Date(text);
    }

    /// <summary>Надпись вида «Счёт № 123 от 25.07.2025».</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?<kind>.*?)№\s*(?<number>[\p{L}\d][\p{L}\d\-/.]*)\s+от\s+(?<date>\d{1,2}[\s.]+[\p{L}\d]+[\s.]+\d{4})",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex DocumentRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"ИНН\s*:?\s*(?<inn>\d{12}|\d{10})(?!\d)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex InnRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\d{4,}")]
    private static partial System.Text.RegularExpressions.Regex FileNumberRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex SpacesRegex();

    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    private sealed record Columns(int? Article, int? Brand, int? Name, int Quantity, int? Price, int? Sum);
}
