// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal sealed class TableCell : Container, ITableCellContainer
{
    internal int Row, Col, RowSpan = 1, ColSpan = 1;
}

/// <summary>
/// Таблица: ячейки встают по порядку слева направо и сверху вниз в свободные места (с учётом объединений),
/// высота строки — по самой высокой ячейке. Режется между строками, шапка повторяется на каждой странице.
/// </summary>
internal sealed class TableElement : Element
{
    internal readonly List<(bool Relative, float Size)> Columns = [];
    internal readonly List<TableCell> Header = [], Cells = [];
    private int from, to;
    private readonly Dictionary<(List<TableCell>, float), float[]> measured = [];

    internal override void Inherit(TextStyle style)
    {
        Place(Header);
        Place(Cells);
        to = Rows(Cells);
        foreach (var cell in Header.Concat(Cells)) cell.Inherit(style);
    }

    private void Place(List<TableCell> cells)
    {
        var taken = new HashSet<(int, int)>();
        int row = 0, col = 0;
        foreach (var cell in cells)
        {
            cell.ColSpan = Math.Clamp(cell.ColSpan, 1, Math.Max(1, Columns.Count));
            while (true)
            {
                if (col + cell.ColSpan > Math.Max(1, Columns.Count)) (row, col) = (row + 1, 0);
                else if (Enumerable.Range(col, cell.ColSpan).Any(c => taken.Contains((row, c)))) col++;
                else break;
            }
            (cell.Row, cell.Col) = (row, col);
            for (int r = row; r < row + cell.RowSpan; r++)
                for (int c = col; c < col + cell.ColSpan; c++) taken.Add((r, c));
            col += cell.ColSpan;
        }
    }

    private static int Rows(List<TableCell> cells) => cells.Count == 0 ? 0 : cells.Max(c => c.Row + c.RowSpan);

    private float[] Widths(float w)
    {
        float fixedWidth = Columns.Where(c => !c.Relative).Sum(c => c.Size), parts = Columns.Where(c => c.Relative).Sum(c => c.Size);
        return Columns.Select(c => c.Relative ? Math.Max(0, w - fixedWidth) * c.Size / parts : c.Size).ToArray();
    }

    private static float Width(TableCell cell, float[] widths) => widths.Skip(cell.Col).Take(cell.ColSpan).Sum();

    /// <summary>Высоты строк: сначала по ячейкам в одну строку, затем объединённым по строкам добирается последняя их строка.</summary>
    private float[] Heights(List<TableCell> cells, float[] widths)
    {
        if (measured.TryGetValue((cells, widths.Sum()), out var known)) return known;
        var heights = measured[(cells, widths.Sum())] = new float[Rows(cells)];
        foreach (var cell in cells.OrderBy(c => c.RowSpan))
        {
            float need = cell.Measure(Width(cell, widths), Free).H;
            float have = heights.Skip(cell.Row).Take(cell.RowSpan).Sum();
            if (need > have) heights[cell.Row + cell.RowSpan - 1] += need - have;
        }
        return heights;
    }

    internal override Size Measure(float w, float h)
    {
        var widths = Widths(w);
        return new(w, Heights(Header, widths).Sum() + Heights(Cells, widths).Skip(from).Take(to - from).Sum());
    }

    internal override void Draw(SKCanvas canvas, float x, float y, float w, float h)
    {
        var widths = Widths(w);
        var head = Heights(Header, widths);
        DrawRows(canvas, Header, widths, head, 0, head.Length, x, y);
        DrawRows(canvas, Cells, widths, Heights(Cells, widths), from, to, x, y + head.Sum());
    }

    private static void DrawRows(SKCanvas canvas, List<TableCell> cells, float[] widths, float[] heights, int from, int to, float x, float y)
    {
        foreach (var cell in cells.Where(c => c.Row >= from && c.Row < to))
            cell.Draw(canvas, x + widths.Take(cell.Col).Sum(), y + heights.Skip(from).Take(cell.Row - from).Sum(),
                Width(cell, widths), heights.Skip(cell.Row).Take(Math.Min(cell.RowSpan, to - cell.Row)).Sum());
    }

    internal override (Element?, Element?) Split(float w, float h, bool force)
    {
        if (to == from || Measure(w, Free).H <= h + Eps) return Whole(w, h, force);
        var widths = Widths(w);
        var heights = Heights(Cells, widths);
        float room = h - Heights(Header, widths).Sum(), used = 0;
        int end = from;
        for (int r = from; r < to; r++)
        {
            used += heights[r];
            if (used > room + Eps) break;
            if (Breakable(r + 1)) end = r + 1;
        }
        // When forced, the first block of rows that cannot be broken is taken whole, even if it is
        // taller than the space left; QuestPDF instead carries the cells' content over to the next
        // page.
        if (end == from)
        {
            if (!force) return (null, this);
            end = Enumerable.Range(from + 1, to - from).First(Breakable);
        }
        return end >= to ? (this, null) : (Part(from, end), Part(end, to));
    }

    /// <summary>Между строками k−1 и k можно разорвать: ни одна ячейка не объединяет их.</summary>
    private bool Breakable(int k) => k >= to || !Cells.Any(c => c.Row < k && k < c.Row + c.RowSpan);

    private TableElement Part(int start, int end)
    {
        var part = (TableElement)MemberwiseClone();
        (part.from, part.to) = (start, end);
        return part;
    }
}
