using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelvoRix.App.Views;

namespace VelvoRix.App.Infrastructure;

/// Полоса заголовка страницы: название слева, кнопки действий и «?» — справа, в одной
/// строке, без переноса. Сводка между названием и кнопками получает остаток ширины
/// и обрезается на самих страницах (TextTrimming).
public sealed class PageHead : Panel
{
    /// <summary>Высота полосы.</summary>
    private const double RowHeight = 48;
    private const double Gap = 14;

    /// <summary>Промежуток кнопки «?» от кнопок действий.</summary>
    private const double HelpGap = 8;

    /// <summary>Ширина, которую кнопки действий оставляют сводке, если она есть.</summary>
    private const double SummaryKeeps = 160;

    private UIElement? _title;
    private UIElement? _summary;
    private UIElement? _actions;
    private UIElement? _help;
    private TextBlock? _tipped;

    /// Дети распределяются по типу: HelpButton — «?», ContentControl или ActionBar —
    /// кнопки действий, первый прочий — название, следующий — сводка.
    private void Sort()
    {
        _title = _summary = _actions = _help = null;
        foreach (UIElement child in InternalChildren)
            switch (child)
            {
                case HelpButton: _help = child; break;
                case ContentControl or ActionBar: _actions = child; break;
                case var _ when _title is null: _title = child; break;
                case var _: _summary = child; break;
            }

        // Обрезанная сводка читается целиком во всплывающей подсказке.
        if (_summary is TextBlock line && line.ToolTip is null && !ReferenceEquals(line, _tipped))
        {
            _tipped = line;
            line.ToolTip = " ";
            line.ToolTipOpening += (_, _) => line.ToolTip = line.Text;
        }
    }

    private static double Wide(UIElement? child) => child?.DesiredSize.Width ?? 0;

    protected override Size MeasureOverride(Size available)
    {
        Sort();
        var width = double.IsInfinity(available.Width) ? 4000 : available.Width;
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);

        _title?.Measure(free);
        _help?.Measure(free);
        // При сводке кнопкам действий достаётся ширина без её минимума; что не
        // поместится, ActionBar уносит в «Ещё».
        var titleWidth = Wide(_title) + (_help is null ? 0 : Wide(_help) + HelpGap);
        _actions?.Measure(new Size(Math.Max(0, width - titleWidth - Gap - (_summary is null ? 0 : SummaryKeeps + Gap)), double.PositiveInfinity));

        var summaryWidth = width - titleWidth - Gap - Wide(_actions) - (_actions is null ? 0 : Gap);
        _summary?.Measure(new Size(Math.Max(0, summaryWidth), double.PositiveInfinity));

        return new Size(width, RowHeight);
    }

    protected override Size ArrangeOverride(Size size)
    {
        var next = Place(_title, 0, Wide(_title), size.Height) + Gap;

        // Кнопки встают по ширине у правого края, сводка — в то, что осталось.
        var right = size.Width;
        if (_help is not null)
        {
            right -= Wide(_help);
            Place(_help, right, Wide(_help), size.Height);
            right -= HelpGap;
        }
        if (_actions is not null)
        {
            right -= Wide(_actions);
            Place(_actions, right, Wide(_actions), size.Height);
            right -= Gap;
        }

        if (_summary is not null)
            Place(_summary, next, Math.Max(0, Math.Min(Wide(_summary), right - next)), size.Height);

        return size;
    }

    /// Ребёнок получает свою высоту, но не выше полосы, и центрируется по вертикали.
    private static double Place(UIElement? child, double x, double width, double height)
    {
        if (child is null)
            return x;

        var own = Math.Min(child.DesiredSize.Height, height);
        child.Arrange(new Rect(x, (height - own) / 2, width, own));
        return x + width;
    }
}
