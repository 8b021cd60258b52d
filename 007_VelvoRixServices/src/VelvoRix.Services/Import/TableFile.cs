using System.Globalization;

namespace VelvoRix.Services.Import;

/// <summary>Колонка таблицы: её номер, заголовок и пример строки — то, что показывают в окне сопоставления.</summary>
public sealed record TableColumn(int Index, string Header, string? Sample);

/// <summary>Строка таблицы: её номер на листе и значения ячеек по порядку колонок.</summary>
public sealed record TableRow(int Number, object?[] Cells)
{
    /// <summary>Значение ячейки в колонке — <see langword="null"/>, если колонки нет или ячейка пуста.</summary>
    public object? this[int column] => column >= 0 && column < Cells.Length ? Cells[column] : null;
}

/// <summary>
/// Таблица из файла Excel: находит строку заголовков (она бывает не в первой строке и не на первом
/// листе — в прайсах встречается и реквизитная шапка) и строки данных под ней.
/// </summary>
public sealed class TableFile
{
    private const int HeaderSearch = 30;
    private const int SampleLength = 40;

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private TableFile(string path, IReadOnlyList<TableColumn> columns, IReadOnlyList<TableRow> rows)
    {
        Path = path;
        Columns = columns;
        Rows = rows;
    }

    /// <summary>Путь к файлу.</summary>
    public string Path { get; }

    /// <summary>Имя файла.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>Колонки таблицы в порядке их появления.</summary>
    public IReadOnlyList<TableColumn> Columns { get; }

    /// <summary>Строки данных.</summary>
    public IReadOnlyList<TableRow> Rows { get; }

    /// <summary>
    /// Читает таблицу с любого листа: среди первых тридцати строк каждого листа берёт ту,
    /// что похожа на заголовки. <paramref name="known"/> говорит, угадываются ли в заголовке
    /// названия колонок прайса; при отсутствии такой строки берётся первая, где хоть какие-то
    /// подписи уже есть.
    /// </summary>
    /// <exception cref="ServiceException">В файле нет таблицы.</exception>
    public static TableFile Read(string path, Func<string, bool> known) =>
        Parse(path, ExcelSheets.Read(path), known);

    /// <summary>
    /// Строит таблицу из уже прочитанных листов <paramref name="sheets"/>; файл вскрывает <c>ExcelSheets</c>.
    /// </summary>
    internal static TableFile Parse(string path, List<List<object?[]>> sheets, Func<string, bool> known)
    {
        // Заголовок ищем на каждом листе: чаще всего он первый, но встречается и отчёт,
        // где шапка с реквизитами и данными предшествует прайсу.
        (List<object?[]> Sheet, int Row, int Known)? best = null;
        foreach (var sheet in sheets)
        {
            for (var i = 0; i < Math.Min(sheet.Count, HeaderSearch); i++)
            {
                // Empty cells are dropped, so the two-label minimum counts only filled cells.
                var labels = sheet[i].Select(Text).OfType<string>().ToList();
                var matches = labels.Count(t => known(Header(t!)));
                // Strictly greater: on a tie the earlier row and sheet win, and a row with no
                // recognised label never wins, so the fallback below runs only when nothing
                // matched.
                if (labels.Count >= 2 && matches > (best?.Known ?? 0))
                    best = (sheet, i, matches);
            }
        }

        // Ни одна строка не похожа на заголовок прайса — берётся первая,
        // где записаны хоть какие-то названия колонок, если она в пределах поиска.
        if (best is null)
        {
            foreach (var sheet in sheets)
            {
                // Searches the whole sheet but accepts the hit only within the first HeaderSearch
                // rows; otherwise the next sheet is tried.
                var index = sheet.FindIndex(row => row.Count(v => Text(v) is not null) >= 2);
                if (index >= 0 && index < HeaderSearch) { best = (sheet, index, 0); break; }
            }
        }

        if (best is not (var cells, var headerIndex, _))
            throw new ServiceException($"В файле «{System.IO.Path.GetFileName(path)}» нет таблицы: ни на одном листе нет строки заголовков.");

        // Nulls are kept so header positions line up with cell indexes.
        var headers = cells[headerIndex].Select(Text).ToArray();

        // Строки под заголовком: пустые пропускаются, заголовок случайно попавший ниже — тоже.
        var rows = new List<TableRow>();
        for (var i = headerIndex + 1; i < cells.Count; i++)
        {
            var row = cells[i];
            var texts = row.Select(Text).ToArray();
            // A repeated header is detected by its non-empty cells in order, so a header repeated
            // lower down with its gaps in different places is still skipped.
            if (texts.All(t => t is null) || texts.Where(t => t is not null).SequenceEqual(headers.Where(t => t is not null)))
                continue;
            // Строка итогов замусоривает сопоставление, но ещё сильнее — затирает колонку кодов
            // агрегатом: в отчёте сумма попадает в графу кода, и строка уходит в неназванный остаток.
            var first = texts.FirstOrDefault(t => t is not null);
            // Only the first non-empty cell is checked, so a total label in a later column does
            // not drop the row.
            if (first is not null && first.StartsWith("итого", StringComparison.OrdinalIgnoreCase))
                continue;
            // Row number is one-based, counting from the first row of the sheet.
            rows.Add(new TableRow(i + 1, row));
        }

        // Ширина таблицы — широчайший из заголовка и строк; пустые колонки внутри заголовка
        // оставляют номер, чтобы колонки под ними не сдвинулись.
        var width = Math.Max(headers.Length, rows.Count == 0 ? 0 : rows.Max(d => d.Cells.Length));
        var columns = new List<TableColumn>();
        for (var c = 0; c < width; c++)
        {
            // Up to two distinct non-empty values from the column.
            var sample = rows.Select(d => Text(d[c])).Distinct().OfType<string>().Take(2).Select(Shorten).ToList();
            var header = c < headers.Length && headers[c] is { } label ? Header(label) : null;
            // A column with neither a header nor any value is left out, but Index keeps its
            // position, so indexes can have gaps.
            if (header is not null || sample.Count > 0)
                columns.Add(new TableColumn(c, header ?? $"Колонка {Letter(c)}", sample.Count == 0 ? null : string.Join(" · ", sample)));
        }

        return new TableFile(path, columns, rows);
    }

    /// <summary>Заголовок приводится к одной строке: в прайсах он встречается и тройным абзацем.</summary>
    private static string Header(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Пример значения в заголовке колонки обрезается, чтобы строка окна сопоставления помещалась.</summary>
    private static string Shorten(string text)
    {
        var clean = Header(text);
        // A longer text keeps 39 characters plus the ellipsis, so the result is never more than 40
        // long.
        return clean.Length <= SampleLength ? clean : clean[..(SampleLength - 1)] + "…";
    }

    /// <summary>Буквы колонки Excel для безымянных: 0 → A, 25 → Z, 26 → AA.</summary>
    private static string Letter(int column)
    {
        var letters = "";
        // Bijective base 26 with no zero digit: column 27 gives n = 28, which yields 'B', then n =
        // 1 yields 'A', so the result is "AB".
        for (var n = column + 1; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }

    /// <summary>
    /// Ключ заголовка для сверки с названиями колонок прайса: без пробелов и пунктуации,
    /// в нижнем регистре, «ё» как «е» — унификаторы прайсов расходятся в написании даже в одном файле.
    /// </summary>
    public static string Key(string header)
    {
        // Lower-casing first means both 'Ё' and 'ё' become 'е'.
        var text = header.ToLowerInvariant().Replace('ё', 'е');
        var key = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
            if (char.IsLetterOrDigit(ch))
                key.Append(ch);
        return key.ToString();
    }

    // Текст ячейки для окна сверки: целые числа без дробной части, даты по-русски,
    // пустые ячейки и пробелы — null.
    public static string? Text(object? value) => value switch
    {
        null or DBNull => null,
            string s => s.Trim() is { Length: > 0 } t ? t : null,
            double d when d == Math.Floor(d) && Math.Abs(d) < 1e15 => ((long)d).ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(Ru),
            DateTime d when d.TimeOfDay == TimeSpan.Zero => d.ToString("dd.MM.yyyy", Ru),
            DateTime d => d.ToString("dd.MM.yyyy HH:mm", Ru),
            bool b => b ? "да" : "нет",
            _ => value.ToString()?.Trim() is { Length: > 0 } t ? t : null,
    };

    /// <summary>Число: и числовые ячейки вроде 1 234,50, и текст с тысячными пробелами и валютой.</summary>
    public static decimal? Number(object? value) => value switch
    {
        double d when !double.IsNaN(d) && !double.IsInfinity(d) => (decimal)d,
            int or long or decimal => Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture),
            string s => Services.Suppliers.SupplierParsing.Number(new string(s.Where(c => char.IsAsciiDigit(c) || c is ',' or '-' or '.' || char.IsWhiteSpace(c)).ToArray()).Trim().TrimEnd('.', ',')),
            _ => null,
    };
}
