/*
 * Builds an .xlsx workbook by hand, writing the zip parts and their SpreadsheetML with no
 * spreadsheet library. Save writes five fixed parts plus the sheet, which Sheet assembles row by
 * row. Each cell is first built with the placeholder "REF" and later given its real address, such
 * as "C7". Cell chooses between a typed number and inline text. Style indices point into the
 * Styles table, where each column format has a regular entry at an even index and its bold twin at
 * the next index.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Книга Excel (.xlsx) из таблицы отчёта — своими силами: zip и разметка SpreadsheetML.
/// Сверху название и период, потом шапка колонок, строки и примечания. Числа, деньги и даты
/// пишутся числами со своим форматом, чтобы в Excel их можно было складывать и сортировать.
/// </summary>
public static class XlsxWriter
{
    // Номера стилей в styles.xml: 0 — обычный текст, 1 — полужирный, дальше форматы колонок (и их полужирные пары).
    const int Bold = 1;

    /// <summary>
    /// Gives the regular style index for a column kind, and adding 1 gives its bold twin. Text and
    /// any kind not listed get 0, so bold text becomes 1, the same as Bold.
    /// </summary>
    static int Style(ReportColumnKind kind) => kind switch
    {
        ReportColumnKind.Money => 2,
        ReportColumnKind.Quantity => 4,
        ReportColumnKind.Percent => 6,
        ReportColumnKind.Hours or ReportColumnKind.Decimal => 8,
        ReportColumnKind.Number => 10,
        ReportColumnKind.Date => 12,
        ReportColumnKind.DateTime or ReportColumnKind.Time => 14,
        _ => 0,
    };

    public static void Save(ReportTable table, string path)
    {
        // File.Create replaces any existing file at the path, and the file is closed once the zip
        // has been written.
        using var file = File.Create(path);
        Save(table, file);
    }

    /// <summary>
    /// The zip is opened with leaveOpen true, so the caller's stream stays open after the zip is
    /// disposed. Disposing the zip at the end of this method writes the central directory, so the
    /// stream is only a complete workbook after Save returns.
    /// </summary>
    public static void Save(ReportTable table, Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
        // The content types must list the workbook, the sheet and the styles under exactly the
        // part names used below, or Excel will not open the package.
        Part(zip, "[Content_Types].xml",
            """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/><Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/></Types>""");
        Part(zip, "_rels/.rels",
            """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
        Part(zip, "xl/_rels/workbook.xml.rels",
            """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>""");
        // The sheet tab takes the report title, cleaned by SheetName and then escaped for XML.
        Part(zip, "xl/workbook.xml",
            $"""<workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="{Escape(SheetName(table.Title))}" sheetId="1" r:id="rId1"/></sheets></workbook>""");
        Part(zip, "xl/styles.xml", Styles);
        Part(zip, "xl/worksheets/sheet1.xml", Sheet(table));
    }

    /// <summary>
    /// Builds the rows first and the column widths afterwards. Row numbers are 1-based and kept in
    /// at.
    /// </summary>
    static string Sheet(ReportTable table)
    {
        var rows = new StringBuilder();
        var at = 0;
        // Writes one row numbered at. Each cell's "REF" is swapped for its column letter and row
        // number, so the first cell of row 4 gets "A4". Escape turns user quotes into &quot;, so
        // the text "\"REF\"" can only match a placeholder.
        void Line(IEnumerable<string> cells)
        {
            at++;
            rows.Append($"<row r=\"{at}\">");
            var column = 0;
            foreach (var cell in cells)
                rows.Append(cell.Replace("\"REF\"", $"\"{Letter(column++)}{at}\""));
            rows.Append("</row>");
        }

        // Row 1 holds the title in bold. Row 2 holds the subtitle, and only if the subtitle is
        // present.
        Line([Text(table.Title, Bold)]);
        if (!string.IsNullOrEmpty(table.Subtitle)) Line([Text(table.Subtitle, 0)]);
        // Skips one row number without writing a row, which leaves a blank line above the column
        // headers.
        at++;
        Line(table.Columns.Select(c => Text(c.Header, Bold)));
        foreach (var row in table.Rows)
            Line(row.Values.Select((value, i) => Cell(table.Columns[i].Kind, value, row.Cells[i], row.IsBold)));
        // The blank spacer row before the notes is added only when there are notes.
        if (table.Notes.Count > 0) at++;
        foreach (var note in table.Notes)
            Line([Text(note, 0)]);

        // Ширина колонки — по самому длинному тексту в ней, в разумных пределах.
        var widths = table.Columns.Select((c, i) => Math.Clamp(
            table.Rows.Select(r => r.Cells[i]?.Length ?? 0).Append(c.Header.Length).Max() + 2, 8, 60));
        // Each width is the length of the longest display text or header plus 2, clamped to the
        // range 8 to 60. A 5-character header over cells of at most 8 characters gives 10, and a
        // 100-character cell gives 60. When there are no columns, the cols element is left out.
        var cols = string.Concat(widths.Select((w, i) => $"<col min=\"{i + 1}\" max=\"{i + 1}\" width=\"{w}\" customWidth=\"1\"/>"));
        return "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
               + (cols.Length > 0 ? $"<cols>{cols}</cols>" : "")
               + $"<sheetData>{rows}</sheetData></worksheet>";
    }

    /// <summary>
    /// value gives the number and text gives what the report shows. bold moves the style to its
    /// bold twin.
    /// </summary>
    static string Cell(ReportColumnKind kind, object? value, string? text, bool bold)
    {
        var style = Style(kind) + (bold ? 1 : 0);
        // Dates go in as OLE Automation serials, which Excel's date formats read. Other
        // convertible values are scaled for display. For example, 12345 kopecks becomes 123.45, a
        // Quantity of 2500 thousandths becomes 2.5, and a Percent of 12.5 becomes 0.125, which
        // "0.0%" shows as 12.5%. Strings, bools and values in Text columns stay text.
        double? number = value switch
        {
            DateTime d when kind is ReportColumnKind.Date or ReportColumnKind.DateTime or ReportColumnKind.Time => d.ToOADate(),
            null or string or bool or DateTime or not IConvertible => null,
            _ when kind is ReportColumnKind.Text or ReportColumnKind.Date or ReportColumnKind.DateTime or ReportColumnKind.Time => null,
            _ => Convert.ToDouble(value, CultureInfo.InvariantCulture) / kind switch
            {
                ReportColumnKind.Money => 100,       // копейки — в рубли
                ReportColumnKind.Quantity => 1000,   // тысячные — в штуки
                ReportColumnKind.Percent => 100,     // 12,5 — это 12,5 %
                _ => 1,
            },
        };
        // Прочерк вместо нулевых денег в пустой строке остаётся прочерком.
        if (number is { } n && text != "—")
            return $"<c r=\"REF\" s=\"{style}\"><v>{n.ToString("R", CultureInfo.InvariantCulture)}</v></c>";
        // A cell with no number and no text is written empty, but it keeps plain or bold style.
        // Text that is not a number loses its column format and gets only style 0 or Bold.
        return string.IsNullOrEmpty(text) ? $"<c r=\"REF\" s=\"{(bold ? Bold : 0)}\"/>" : Text(text, bold ? Bold : 0);
    }

    /// <summary>
    /// Writes the string inline instead of in a shared-string table. xml:space="preserve" keeps
    /// leading and trailing spaces.
    /// </summary>
    static string Text(string text, int style) =>
        $"<c r=\"REF\" s=\"{style}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Escape(text)}</t></is></c>";

    /// <summary>
    /// Turns a zero-based column index into letters: 0 gives A, 25 gives Z, 26 gives AA and 52
    /// gives BA.
    /// </summary>
    static string Letter(int column) =>
        column < 26 ? ((char)('A' + column)).ToString() : Letter(column / 26 - 1) + (char)('A' + column % 26);

    /// <summary>
    /// Drops control characters other than tab, LF and CR, which XML 1.0 does not allow. It then
    /// escapes &amp;, &lt;, &gt;, quotes and apostrophes.
    /// </summary>
    static string Escape(string text) =>
        SecurityElement.Escape(new string(text.Where(c => c >= ' ' || c is '\t' or '\n' or '\r').ToArray()));

    /// <summary>Имя листа: до 31 знака и без знаков, которых Excel в нём не допускает.</summary>
    static string SheetName(string title)
    {
        // Each of the characters []:*?/\ is replaced by a space before trimming. A title made only
        // of those characters then falls back to the default name.
        var name = new string(title.Select(c => "[]:*?/\\".Contains(c) ? ' ' : c).ToArray()).Trim();
        return name.Length == 0 ? "Отчёт" : name.Length > 31 ? name[..31] : name;
    }

    static void Part(ZipArchive zip, string name, string xml)
    {
        // No BOM is written, because the declaration that follows already states UTF-8. The writer
        // is disposed before the next part is written, since a zip in Create mode allows only one
        // entry open at a time.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        writer.Write(xml);
    }

    // Пары стилей: обычный и полужирный — для каждого формата из Style().
    const string Styles =
        """<styleSheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><numFmts count="6"><numFmt numFmtId="164" formatCode="#,##0.00"/><numFmt numFmtId="165" formatCode="#,##0.###"/><numFmt numFmtId="166" formatCode="0.0%"/><numFmt numFmtId="167" formatCode="#,##0.0"/><numFmt numFmtId="168" formatCode="dd.mm.yyyy"/><numFmt numFmtId="169" formatCode="dd.mm.yyyy hh:mm"/></numFmts><fonts count="2"><font><sz val="11"/><name val="Calibri"/></font><font><b/><sz val="11"/><name val="Calibri"/></font></fonts><fills count="2"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill></fills><borders count="1"><border/></borders><cellStyleXfs count="1"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/></cellStyleXfs><cellXfs count="16"><xf numFmtId="0" fontId="0" fillId="0" borderId="0" xfId="0"/><xf numFmtId="0" fontId="1" fillId="0" borderId="0" xfId="0" applyFont="1"/><xf numFmtId="164" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="164" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/><xf numFmtId="165" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="165" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/><xf numFmtId="166" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="166" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/><xf numFmtId="167" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="167" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/><xf numFmtId="3" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="3" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/><xf numFmtId="168" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="168" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/><xf numFmtId="169" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="169" fontId="1" fillId="0" borderId="0" xfId="0" applyNumberFormat="1" applyFont="1"/></cellXfs></styleSheet>""";
}
