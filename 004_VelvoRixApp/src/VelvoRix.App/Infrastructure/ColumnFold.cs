using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Сворачивает колонки, которые не помещаются в ширину грида. Свёрнута может быть
/// только колонка с рангом больше нуля; какие именно уходят, решает UiRules.ColumnsToFold.
/// Кнопка "+N" в последней колонке открывает список свёрнутых колонок и позволяет
/// показать все колонки с горизонтальной прокруткой, а свёрнутые колонки видны
/// в раскрытии под выбранной строкой.
/// </summary>
public static class ColumnFold
{
    /// <summary>Ранг колонки для сворачивания; 0 - колонка не сворачивается.</summary>
    public static readonly DependencyProperty RankProperty =
        DependencyProperty.RegisterAttached("Rank", typeof(int), typeof(ColumnFold), new(0));

    public static int GetRank(DependencyObject column) => (int)column.GetValue(RankProperty);

    public static void SetRank(DependencyObject column, int value) => column.SetValue(RankProperty, value);

    private static readonly DependencyProperty MoreProperty =
        DependencyProperty.RegisterAttached("More", typeof(bool), typeof(ColumnFold), new(false));

    public static bool IsMore(DataGridColumn column) => (bool)column.GetValue(MoreProperty);

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(Fold), typeof(ColumnFold));

    /// <summary>Колонки грида, свёрнутые на последнем проходе.</summary>
    public static IReadOnlyList<DataGridColumn> Folded(DataGrid grid) =>
        (grid.GetValue(StateProperty) as Fold)?.Hidden ?? new List<DataGridColumn>();

    /// <summary>Показывает все колонки грида с горизонтальной прокруткой или возвращает сворачивание.</summary>
    public static void ShowAll(DataGrid grid, bool all) =>
        (grid.GetValue(StateProperty) as Fold)?.ShowAll(all);

    /// <summary>Прикрепляет сворачивание к гриду; колонки должны быть уже заданы.
    /// Колонка с кнопкой "+N" добавляется, только если у грида видны заголовки колонок.</summary>
    public static void Watch(DataGrid grid)
    {
        if (grid.GetValue(StateProperty) is Fold existing)
        {
            existing.Fit();   // грид созданного заново окна уже с шириной, SizeChanged не будет
            return;
        }
        if (!grid.Columns.Any(c => GetRank(c) > 0))
            return;
        var fold = new Fold(grid);
        grid.SetValue(StateProperty, fold);
        grid.SizeChanged += (_, e) => { if (e.WidthChanged) fold.Fit(); };
        fold.Fit();
    }

    /// <summary>Сама логика свёртывания: выбор свёрнутых колонок грида и то, что показано под строкой.</summary>
    private sealed class Fold
    {
        private const double MoreWidth = 44;
        private const double ScrollBar = 16;

        /// <summary>Шаблон раскрытия строки со свёрнутыми колонками.</summary>
        private static readonly DataTemplate Details;

        static Fold()
        {
            Details = new() { VisualTree = new FrameworkElementFactory(typeof(FoldedCells)) };
            Details.Seal();
        }

        private readonly DataGrid _grid;
        private readonly Button _button;
        private readonly DataGridTemplateColumn? _more;
        private readonly Dictionary<DataGridColumn, double> _floors = [];
        private bool _showAll;

        /// <summary>Свёрнутые на последнем проходе, в порядке колонок грида.</summary>
        public List<DataGridColumn> Hidden { get; private set; } = [];

        public Fold(DataGrid grid)
        {
            _grid = grid;
            _button = new Button { ToolTip = "Колонки, которые не поместились в ширину окна" };
            _button.SetResourceReference(FrameworkElement.StyleProperty, "ColumnMoreButton");
            _button.Click += (_, _) => OpenList();
            if (!grid.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Column))
                return;
            _more = new DataGridTemplateColumn
            {
                Header = _button,
                Width = MoreWidth,
                MinWidth = MoreWidth,
                MaxWidth = MoreWidth,
                Visibility = Visibility.Collapsed,
                CanUserResize = false,
                CanUserSort = false,
                CanUserReorder = false
            };
            _more.SetValue(MoreProperty, true);
            grid.Columns.Add(_more);
        }

        /// <summary>Ширина, нужная колонке: заданная в пикселях, минимальная у звёздочной,
        /// у остальных не меньше фактической.</summary>
        private static double Needs(DataGridColumn column)
        {
            if (column.Width.IsAbsolute)
                return column.Width.Value;
            if (column.Width.IsStar)
                return column.MinWidth;
            return Math.Max(column.MinWidth, column.ActualWidth);
        }

        public void Fit()
        {
            double width = _grid.ActualWidth - _grid.Padding.Left - _grid.Padding.Right
                - _grid.BorderThickness.Left - _grid.BorderThickness.Right - ScrollBar;
            if (width <= 0)
                return;
            var shown = _grid.Columns
                .Where(c => !IsMore(c) && (c.Visibility == Visibility.Visible || Hidden.Contains(c)))
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            var fits = UiRules.ColumnsToFold(shown.ConvertAll(c => (Needs(c), GetRank(c))),
                width, _more == null ? 0 : MoreWidth)
                .Select(i => shown[i]).ToList();
            // Ничего не уходит и кнопке нечего прятать: "+N", ведущий в никуда, только запутывает.
            if (shown.Sum(Needs) - fits.Sum(Needs) <= width && fits.Count == 0 && Hidden.Count == 0 && _more?.Visibility != Visibility.Visible)
                return;
            var show = _showAll ? [] : fits;
            bool changed = show.Count != Hidden.Count || show.Any(c => !Hidden.Contains(c));
            foreach (var c in shown.Where(c => GetRank(c) > 0))
            {
                var v = show.Contains(c) ? Visibility.Collapsed : Visibility.Visible;
                if (c.Visibility != v)
                    c.Visibility = v;
            }
            Hidden = show.OrderBy(c => c.DisplayIndex).ToList();
            _button.Content = _showAll && fits.Count > 0 ? "…" : "+" + Hidden.Count;
            if (_more != null)
                _more.Visibility = Hidden.Count > 0 || _showAll && fits.Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            if (changed)
            {
                // Повторная установка шаблона пересоздаёт раскрытия строк.
                _grid.RowDetailsTemplate = null;
                _grid.RowDetailsTemplate = Hidden.Count > 0 ? Details : null;
                _grid.RowDetailsVisibilityMode = Hidden.Count > 0
                    ? DataGridRowDetailsVisibilityMode.VisibleWhenSelected
                    : DataGridRowDetailsVisibilityMode.Collapsed;
                // Ширины колонок перезадаются после перекладки грида.
                _grid.Dispatcher.BeginInvoke(WidthsAnew, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>Перезадаёт пиксельные и звёздочные ширины видимых колонок,
        /// чтобы грид заново разложил колонки.</summary>
        private void WidthsAnew()
        {
            foreach (var column in _grid.Columns.Where(c => c.Visibility == Visibility.Visible && (c.Width.IsAbsolute || c.Width.IsStar)))
                column.Width = new DataGridLength(column.Width.Value, column.Width.UnitType);
        }

        public void ShowAll(bool all)
        {
            _showAll = all;
            foreach (var column in _grid.Columns.Where(c => c.Width.IsAbsolute && !IsMore(c)))
            {
                if (all)
                {
                    _floors.TryAdd(column, column.MinWidth);
                    column.MinWidth = column.Width.Value;
                }
                else if (_floors.Remove(column, out double floor))
                    column.MinWidth = floor;
            }
            Fit();
        }

        /// <summary>Список свёрнутых колонок и пункт, показывающий все колонки
        /// с горизонтальной прокруткой.</summary>
        private void OpenList()
        {
            var menu = new ContextMenu { PlacementTarget = _button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var show = new MenuItem { Header = "Показать все колонки, с прокруткой вбок", IsCheckable = true, IsChecked = _showAll };
            show.Click += (_, _) => ShowAll(!_showAll);
            if (Hidden.Count > 0)
            {
                menu.Items.Add(new MenuItem { Header = "Не поместились, видны под выбранной строкой:", IsEnabled = false });
                foreach (var c in Hidden)
                    menu.Items.Add(new MenuItem { Header = c.Header as string ?? "", IsEnabled = false });
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(show);
            menu.IsOpen = true;
        }
    }
}

/// <summary>Свёрнутые колонки грида в раскрытии строки: у каждой заголовок и значение,
/// по шаблону ячейки или по привязке колонки.</summary>
public sealed class FoldedCells : System.Windows.Controls.WrapPanel
{
    public FoldedCells()
    {
        Margin = new Thickness(12, 0, 12, 8);
        Orientation = Orientation.Horizontal;
        Loaded += (_, _) => Build();
    }

    private void Build()
    {
        Children.Clear();
        DependencyObject? element = this;
        while (element != null && element is not DataGrid)
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        if (element is not DataGrid grid)
            return;
        foreach (var column in ColumnFold.Folded(grid))
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            if (column.Header is string header && header.Length > 0)
            {
                var title = new TextBlock { Text = header, FontSize = 13 };
                title.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                cell.Children.Add(title);
            }
            if (column is DataGridTemplateColumn templated)
            {
                var presenter = new ContentPresenter
                {
                    ContentTemplate = templated.CellTemplate,
                    ContentTemplateSelector = templated.CellTemplateSelector,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };
                presenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
                cell.Children.Add(presenter);
            }
            else if (column is DataGridBoundColumn bound && bound.Binding is { } binding)
            {
                var text = new TextBlock { FontSize = 14 };
                System.Windows.Data.BindingOperations.SetBinding(text, TextBlock.TextProperty, binding);
                cell.Children.Add(text);
            }
            Children.Add(cell);
        }
    }
}
