/*
 * Builds a WPF DataGrid's columns and rows from a ReportTable attached through the Table property,
 * with an optional second DataGrid, set through Footer, that holds total rows. Setting Table or
 * Footer runs OnTableChanged. It clears both grids, measures each column with the real font to set
 * its minimum and maximum width, picks one text column to stretch, then fills the grid with the
 * non-total rows and the footer with the total rows. Footer columns bind their widths to the main
 * grid's columns, and horizontal scrolling of the grid is mirrored into the footer. Column-header
 * sorting is replaced by OnSorting, which puts a RowComparer on the ListCollectionView.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using VelvoRix.Services.Reports;

namespace VelvoRix.App.Infrastructure;

public static class ReportGrid
{
    public static readonly DependencyProperty TableProperty = DependencyProperty.RegisterAttached(
        "Table",
        typeof(ReportTable),
        typeof(ReportGrid),
        new PropertyMetadata(null, OnTableChanged));

    /// <summary>
    /// Changing the footer rebuilds the grid with its current table, so the new footer is filled
    /// even when Table was set first.
    /// </summary>
    public static readonly DependencyProperty FooterProperty = DependencyProperty.RegisterAttached(
        "Footer",
        typeof(DataGrid),
        typeof(ReportGrid),
        new PropertyMetadata(null, (d, _) =>
        {
            if (GetTable(d) is { } table) OnTableChanged(d, new DependencyPropertyChangedEventArgs(TableProperty, null, table));
        }));

    public static readonly DependencyProperty WidthsKeyProperty = DependencyProperty.RegisterAttached(
        "WidthsKey",
        typeof(string),
        typeof(ReportGrid));

    /// <summary>
    /// Marks grids whose scroll events are already forwarded, so HookScroll subscribes at most once
    /// per grid; weak keys let a discarded grid be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, DataGrid> Hooked = new();

    public static ReportTable? GetTable(DependencyObject element) => (ReportTable?)element.GetValue(TableProperty);
    public static void SetTable(DependencyObject element, ReportTable? value) => element.SetValue(TableProperty, value);
    public static DataGrid? GetFooter(DependencyObject element) => (DataGrid?)element.GetValue(FooterProperty);
    public static void SetFooter(DependencyObject element, DataGrid? value) => element.SetValue(FooterProperty, value);
    public static string? GetWidthsKey(DependencyObject element) => (string?)element.GetValue(WidthsKeyProperty);
    public static void SetWidthsKey(DependencyObject element, string? value) => element.SetValue(WidthsKeyProperty, value);

    /// <summary>
    /// Fixed pixel allowances added to measured text when column widths are computed in
    /// OnTableChanged; HeaderLimit also caps the header width used for numeric columns.
    /// </summary>
    private const double CellFrame = 18d;
    private const double HeaderFrame = 24d;
    private const double Slack = 10d;
    private const double ShareRoom = 64d;
    private const double HeaderSize = 13.5;
    private const double HeaderLimit = 112d;

    private static void OnTableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;

        // Removing before adding keeps the Sorting handler attached once, however many times the
        // table changes.
        grid.Sorting -= OnSorting;
        grid.Sorting += OnSorting;

        // Both grids are emptied before the null check, so setting Table to null leaves an empty
        // grid and a collapsed footer.
        grid.ItemsSource = null;
        grid.Columns.Clear();
        var footer = GetFooter(grid);
        if (footer is not null)
        {
            footer.ItemsSource = null;
            footer.Columns.Clear();
            footer.Visibility = Visibility.Collapsed;
            HookScroll(grid, footer);
        }
        if (e.NewValue is not ReportTable table) return;

        // Text cells get a tooltip bound to their own Text, so a value cut off by MaxWidth can
        // still be read.
        var cell = new Style(typeof(TextBlock), (Style)grid.FindResource("CellText"));
        cell.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("Text") { RelativeSource = RelativeSource.Self }));
        var number = (Style)grid.FindResource("NumberCell");
        var right = (Style)grid.FindResource("RightHeader");

        // Blanking repeated first cells depends on row order, so it is used only when sorting is
        // disabled.
        HashSet<ReportRow>? repeats = table.CanSort
            ? null
            : Repeats(table);

        // The stretching column is the non-numeric column with the longest average cell length
        // over Normal rows, with ties going to the lower index. For example, averages of 12 and 30
        // characters pick the second. It is null when every column is numeric.
        int? elastic = Enumerable.Range(0, table.Columns.Count)
            .Where(i => !table.Columns[i].IsNumeric)
            .Select(i => (Index: i, Width: table.Rows.Where(r => r.Style == ReportRowStyle.Normal)
                .Select(r => r.Cells[i].Length).DefaultIfEmpty().Average()))
            .OrderByDescending(c => c.Width).ThenBy(c => c.Index)
            .Select(c => (int?)c.Index).FirstOrDefault();

        for (var c = 0; c < table.Columns.Count; c++)
        {
            var column = table.Columns[c];
            var text = !column.IsNumeric;
            var header = new TextBlock
            {
                Text = column.Header,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = text ? TextAlignment.Left : TextAlignment.Right,
                MaxWidth = text ? double.PositiveInfinity : HeaderLimit
            };

            DataGridColumn built;
            // A percent column whose header starts with "Доля" gets a bar-plus-number template
            // instead of plain text.
            if (column.Kind == ReportColumnKind.Percent && column.Header.StartsWith("Доля", StringComparison.Ordinal))
            {
                built = ShareColumn(table, c, number);
            }
            else
            {
                built = new DataGridTextColumn
                {
                    Binding = c == 0 && repeats is not null
                        ? new Binding { Converter = new FirstCellConverter(repeats) }
                        : new Binding($"Cells[{c}]"),
                    ElementStyle = text ? cell : number
                };
            }

            built.Header = header;
            if (!text) built.HeaderStyle = right;

            built.Width = c == elastic ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto;

            // ShareRoom matches the bar's largest width (56) plus its right margin (8).
            var mark = built is DataGridTemplateColumn ? ShareRoom : 0;
            var value = ValueWidth(grid, table, c, text) + mark;
            if (text) value = Math.Min(value, c == elastic ? 360 : 300);
            // Example for a non-stretching text column whose longest value measures 100 and whose
            // header measures 80: the value stays 100 (under the 300 cap), giving 100+18+10=128
            // against 80+24=104, so the width is 128.
            var width = Math.Ceiling(Math.Max(value + CellFrame + Slack, HeaderWidth(grid, column.Header) + HeaderFrame));
            built.MinWidth = c == elastic ? Math.Max(160, width) : Math.Max(56, width);
            // Numeric columns can grow to at least 170 pixels, or to their MinWidth if that is
            // larger. Text columns other than the stretching one stop at 520.
            built.MaxWidth = c == elastic ? double.PositiveInfinity : text ? 520 : Math.Max(170, built.MinWidth);
            // OnSorting reads the column index back from this string.
            built.SortMemberPath = c.ToString(CultureInfo.InvariantCulture);
            built.CanUserSort = table.CanSort;

            grid.Columns.Add(built);
        }

        // With more than three columns the first column stays frozen while the rest scroll.
        grid.FrozenColumnCount = table.Columns.Count > 3 ? 1 : 0;
        // Total rows are kept out of the main grid; they go to the footer below.
        grid.ItemsSource = new ListCollectionView(table.Rows.Where(r => r.Style != ReportRowStyle.Total).ToList());
        if (table.CanSort)
            grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "ZebraBrush");
        else
            grid.ClearValue(DataGrid.AlternatingRowBackgroundProperty);

        // Runs after columns and items are in place, with the key taken from the WidthsKey
        // property.
        ColumnWidths.SetKey(grid, GetWidthsKey(grid));
        ColumnWidths.Reapply(grid);

        var rows = table.Rows.Where(r => r.Style == ReportRowStyle.Total).ToList();
        // With no footer or no total rows, the footer stays collapsed from the clearing step
        // above.
        if (footer is null || rows.Count == 0) return;

        for (var c = 0; c < grid.Columns.Count; c++)
        {
            footer.Columns.Add(new DataGridTextColumn
            {
                Binding = new Binding($"Cells[{c}]"),
                ElementStyle = table.Columns[c].IsNumeric ? number : cell
            });
            // Each footer column follows the live ActualWidth of the matching main column, so
            // totals stay aligned when the user resizes.
            BindingOperations.SetBinding(footer.Columns[c], DataGridColumn.WidthProperty, new Binding("ActualWidth")
            {
                Source = grid.Columns[c],
                Converter = PixelWidth.Instance
            });
        }
        footer.FrozenColumnCount = grid.FrozenColumnCount;
        footer.ItemsSource = rows;
        footer.Visibility = Visibility.Visible;
    }

    // Ширина текста в пикселах; настоящий шрифт, без догадок о кернинге.
    private static double TextWidth(DataGrid grid, string text, double size, FontFamily family, FontWeight weight) =>
        new FormattedText(text,
                CultureInfo.GetCultureInfo("ru-RU"),
                FlowDirection.LeftToRight,
                new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal),
                size,
                Brushes.Black,
                VisualTreeHelper.GetDpi(grid).PixelsPerDip)
            .WidthIncludingTrailingWhitespace;

    /// <summary>
    /// Only the three longest strings by character count are measured, in SemiBold, which keeps
    /// measuring cheap. Numeric columns use the NumberFontFamily resource when one exists. Null
    /// cells count as empty, and an empty table gives 0.
    /// </summary>
    private static double ValueWidth(DataGrid grid, ReportTable table, int index, bool isText)
    {
        var family = isText
            ? grid.FontFamily
            : grid.TryFindResource("NumberFontFamily") as FontFamily ?? grid.FontFamily;
        return table.Rows.Select(r => r.Cells[index] ?? "").OrderByDescending(c => c.Length).Take(3)
            .Select(c => TextWidth(grid, c, grid.FontSize, family, FontWeights.SemiBold))
            .DefaultIfEmpty(0).Max();
    }

    private static double HeaderWidth(DataGrid grid, string header)
    {
        // The header must fit its longest word, and it should also fit in about three lines, which
        // is a third of its full width plus 20%, capped at HeaderLimit. For example, a full width
        // of 300 gives 120, capped to 112; if the longest word measures 70, the result is 112.
        var word = header.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => TextWidth(grid, w, HeaderSize, grid.FontFamily, FontWeights.SemiBold))
            .DefaultIfEmpty(0).Max();
        var spread = TextWidth(grid, header, HeaderSize, grid.FontFamily, FontWeights.SemiBold) / 3 * 1.2;
        return Math.Max(word, Math.Min(HeaderLimit, spread));
    }

    private static DataGridTemplateColumn ShareColumn(ReportTable table, int index, Style number)
    {
        // The largest numeric value among Normal rows sets the full bar length. Text and null
        // values count as 0.
        var best = table.Rows.Where(r => r.Style == ReportRowStyle.Normal)
            .Select(r => r.Values[index] switch { null or string => 0d, var v => Convert.ToDouble(v, CultureInfo.InvariantCulture) })
            .DefaultIfEmpty(0).Max();

        var tile = new FrameworkElementFactory(typeof(StackPanel));
        tile.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        tile.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);

        var bar = new FrameworkElementFactory(typeof(Border));
        bar.SetValue(FrameworkElement.HeightProperty, 4d);
        bar.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        bar.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bar.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 8, 0));
        bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        // The bar length comes from the raw value, not the formatted cell text.
        bar.SetBinding(FrameworkElement.WidthProperty, new Binding($"Values[{index}]")
        {
            Converter = new ShareWidth(best)
        });

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(FrameworkElement.StyleProperty, number);
        text.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{index}]"));

        tile.AppendChild(bar);
        tile.AppendChild(text);
        return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = tile } };
    }

    // Повтор первой колонки в строках детального отчёта выводится пустой.
    private static HashSet<ReportRow> Repeats(ReportTable table)
    {
        // Only back-to-back Normal rows are compared, so any other row style between two rows
        // starts the first column showing again.
        var repeats = new HashSet<ReportRow>();
        ReportRow? previous = null;
        foreach (var row in table.Rows)
        {
            if (row.Style == ReportRowStyle.Normal && previous is { Style: ReportRowStyle.Normal } && previous.Cells[0] == row.Cells[0])
                repeats.Add(row);
            previous = row;
        }
        return repeats;
    }

    private static void HookScroll(DataGrid grid, DataGrid footer)
    {
        // A grid already registered keeps its first footer; later calls only reset that footer's
        // contents in OnTableChanged.
        if (Hooked.TryGetValue(grid, out _)) return;
        Hooked.Add(grid, footer);

        // The footer shows no scrollbars of its own; it moves only when the main grid scrolls.
        footer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        footer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        grid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, args) =>
        {
            // Vertical-only scroll changes are ignored, since the footer only needs the horizontal
            // offset.
            if (args.HorizontalChange == 0) return;
            if (FindScroller(footer) is { } scroller) scroller.ScrollToHorizontalOffset(args.HorizontalOffset);
        }));
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found in the template, or null before
    /// the template is applied.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scroller) return scroller;
            if (FindScroller(child) is { } nested) return nested;
        }
        return null;
    }

    private static void OnSorting(object? sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the DataGrid's own sort, even when the early return
        // below is taken.
        e.Handled = true;
        if (sender is not DataGrid grid || grid.ItemsSource is not ListCollectionView view
            || !int.TryParse(e.Column.SortMemberPath, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            return;

        // Whether a column is numeric is judged only from the first visible row's value. Numeric
        // columns sort descending on their first click and text columns ascending; later clicks
        // toggle the direction.
        var numeric = view.Count > 0 && ((ReportRow)view.GetItemAt(0)).Values[index] is not (string or null);
        var direction = e.Column.SortDirection switch
        {
            ListSortDirection.Ascending => ListSortDirection.Descending,
            ListSortDirection.Descending => ListSortDirection.Ascending,
            _ => numeric ? ListSortDirection.Descending : ListSortDirection.Ascending
        };

        // Other columns lose their sort arrow, so only one column shows a direction at a time.
        foreach (var other in grid.Columns)
            if (ReferenceEquals(other, e.Column)) continue;
            else other.SortDirection = null;
        e.Column.SortDirection = direction;
        view.CustomSort = new RowComparer(index, direction == ListSortDirection.Descending);
    }

    // Подитог всегда в хвосте вне зависимости от направления.
    private sealed class RowComparer(int index, bool descending) : IComparer
    {
        /// <summary>
        /// Total rows are handled before the direction is applied, so they come last in both
        /// ascending and descending order.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            var a = (ReportRow)x!;
            var b = (ReportRow)y!;

            if (a.Style == ReportRowStyle.Total || b.Style == ReportRowStyle.Total)
                return a.Style == b.Style ? 0 : a.Style == ReportRowStyle.Total ? 1 : -1;

            var result = CompareValues(a.Values[index], b.Values[index]);
            return descending ? -result : result;
        }

        private static int CompareValues(object? a, object? b)
        {
            // Null sorts before any value in ascending order.
            if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
            if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
            if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
            // Numeric values of different types, such as int and double, are compared as decimals.
            // Pairs of mismatched kinds fall back to comparing their text.
            if (a is IConvertible and not string && b is IConvertible and not string)
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Returns an empty string for rows listed in repeats and for any value that is not a
    /// ReportRow.
    /// </summary>
    private sealed class FirstCellConverter(HashSet<ReportRow> repeats) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is ReportRow row ? (repeats.Contains(row) ? "" : row.Cells[0]) : "";
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Scales a value to at most 56 pixels, relative to the column maximum, and keeps a nonzero bar
    /// visible at 2 pixels or more. For example, 25 with a maximum of 50 gives 28, and 0.5 gives
    /// 0.56, raised to 2. Text, null or a non-positive maximum give 0.
    /// </summary>
    private sealed class ShareWidth(double max) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is null or string || max <= 0 ? 0 : Math.Max(2, System.Convert.ToDouble(value, CultureInfo.InvariantCulture) / max * 56);
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Turns a main column's ActualWidth into a fixed pixel width; a missing or non-positive value
    /// becomes 0.
    /// </summary>
    private sealed class PixelWidth : IValueConverter
    {
        public static readonly PixelWidth Instance = new();
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            new DataGridLength(value is double p && p > 0 ? p : 0);
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
