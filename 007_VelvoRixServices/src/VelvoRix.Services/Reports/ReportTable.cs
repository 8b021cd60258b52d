using System.Globalization;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Готовая к показу таблица отчёта.
/// 
/// Ячейка хранится в двух видах — <b>сырое значение</b> и <b>готовый текст</b>:
/// сырое нужно для сортировки по нажатию на заголовок колонки и для итогов,
/// готовый текст — чтобы деньги/дата/число выглядели одинаково везде, а попап
/// показывал то же самое, что в столбце.
/// </summary>
public sealed class ReportTable
{
    public ReportTable(string title, string subtitle, params ReportColumn[] columns)
    {
        Title = title;
        Subtitle = subtitle;
        Columns = columns;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public IReadOnlyList<ReportColumn> Columns { get; }
    public List<ReportRow> Rows { get; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>
    /// Sorting would pull rows away from their group header, so a single group row turns it off.
    /// </summary>
    public bool CanSort => Rows.All(r => r.Style != ReportRowStyle.Group);
    /// <summary>
    /// True for no rows at all as well as for rows that are only totals.
    /// </summary>
    public bool IsEmpty => Rows.All(r => r.Style == ReportRowStyle.Total);

    /// <summary>Строк данных — без групп и итогов. Для счётчика и полосы итогов.</summary>
    public int Count => Rows.Count(r => r.Style == ReportRowStyle.Normal);

    /// <summary>
    /// A null, zero or negative id does not count as an order.
    /// </summary>
    public bool HasOrders => Rows.Any(r => r.WorkOrderId is > 0);

    /// <summary>Добавляет строку данных. Число и порядок значений — колонкам.</summary>
    public ReportRow Add(params object?[] values) => Add(ReportRowStyle.Normal, null, values);

    /// <summary>Строка данных, ведущая в карточку заказа. По ней строится кнопка «Заказ».</summary>
    public ReportRow AddOrder(int workOrderId, params object?[] values) =>
        Add(ReportRowStyle.Normal, workOrderId, values);

    /// <summary>Строка-заголовок группы — на всю ширину, без подсветки и без сквозного итога.</summary>
    public ReportRow AddGroup(params object?[] values) => Add(ReportRowStyle.Group, null, values);

    /// <summary>
    /// Строка ИТОГО. Добавляется, только если в таблице есть строки данных.
    /// </summary>
    public ReportRow? AddTotals(params object?[] values) =>
        Rows.Any(r => r.Style == ReportRowStyle.Normal) ? Add(ReportRowStyle.Total, null, values) : null;

    /// <summary>
    /// Only data rows are summed; cells that are neither long nor int, null included, add 0. Values
    /// 5L, 3 and null give 8.
    /// </summary>
    public long Sum(int column) =>
        Rows.Where(r => r.Style == ReportRowStyle.Normal)
            .Sum(r => r.Values[column] is long v ? v : r.Values[column] is int i ? i : 0L);

    private ReportRow Add(ReportRowStyle style, int? workOrderId, object?[] values)
    {
        // Raw and formatted values are read by column index, so the counts must match.
        if (values.Length != Columns.Count)
            throw new ArgumentException($"Отчёт «{Title}»: {values.Length} значений на {Columns.Count} колонок.");

        // Строка без движений помечается. Нули нельзя посреди отчёта: «сумма работ
        // 0 рублей» читается как «работ нет», поэтому деньги в такой строке — прочерк.
        var blank = style == ReportRowStyle.Normal
                    && Columns.Any(c => c.IsNumeric)
                    && Columns.Select((c, i) => (c, i)).Where(x => x.c.IsNumeric).All(x => IsZero(values[x.i]));

        // Only money cells become a dash; other numeric cells of a blank row keep their formatted
        // zero.
        string[] formatted = values.Select((v, i) => blank && Columns[i].Kind == ReportColumnKind.Money && IsZero(v)
                ? "—"
                : Format(Columns[i].Kind, v)).ToArray();

        var row = new ReportRow(values, formatted, style, workOrderId) { IsBlank = blank };
        Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Null counts as zero, so empty numeric cells can make a row blank; values of any other type
    /// never count as zero.
    /// </summary>
    private static bool IsZero(object? value) => value switch
    {
        null => true,
        long v => v == 0,
        int v => v == 0,
        decimal v => v == 0,
        double v => v == 0,
        _ => false,
    };

    /// <summary>
    /// A fixed culture keeps separators the same whatever the machine's settings.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Line breaks become "; " to keep the cell on one line. A date shows time only in a DateTime
    /// column. Percent 12.34 gives "12,3 %".
    /// </summary>
    public static string Format(ReportColumnKind kind, object? value) => value switch
    {
        null => "",
        string s => s.ReplaceLineEndings("; "),
        DateTime d => kind == ReportColumnKind.DateTime ? d.ToString("dd.MM.yyyy HH:mm", Ru) : d.ToString("dd.MM.yyyy", Ru),
        _ => kind switch
        {
            ReportColumnKind.Money => Money.FormatShort(Convert.ToInt64(value, Ru)),
            ReportColumnKind.Quantity => Stock.Qty.Format(Convert.ToInt64(value, Ru)),
            ReportColumnKind.Percent => Convert.ToDecimal(value, Ru).ToString("0.#", Ru) + " %",
            ReportColumnKind.Hours => Convert.ToDecimal(value, Ru).ToString("#,0.0", Ru),
            ReportColumnKind.Number => Convert.ToDecimal(value, Ru).ToString("#,0", Ru),
            _ => Convert.ToString(value, Ru) ?? "",
        },
    };
}
