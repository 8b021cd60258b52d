/*
 * Keeps DataGrid column widths across restarts under the grid's Key. Setting Key wires the grid:
 * each Loaded applies saved widths, and a finished splitter drag or a double-click on a header
 * thumb saves them. Widths are stored by position as invariant DataGridLength strings, one per own
 * column, skipping the "+N" column from ColumnFold. LoadAsync reads the "Ui.Columns" JSON once and
 * caches the dictionary, and each save writes the whole dictionary back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using VelvoRix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Запоминает ширину колонок грида между перезапусками под ключом
/// из присоединённого свойства Key. Ширины хранятся в настройке Ui.Columns.
/// </summary>
public static class ColumnWidths
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ColumnWidths),
            new PropertyMetadata(null, OnKeyChanged));

    public static string? GetKey(DependencyObject element) => (string?)element.GetValue(KeyProperty);
    public static void SetKey(DependencyObject element, string? value) => element.SetValue(KeyProperty, value);

    private static readonly DataGridLengthConverter Lengths = new();

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Handlers are wired only on the first assignment, when the old value is null, so changing
        // the key later adds no duplicate handlers; the current key is read at each apply or save.
        if (d is not DataGrid grid || e.OldValue != null)
            return;
        grid.Loaded += (_, _) => _ = ApplyAsync(grid);
        // The last argument true makes the handler run even if an inner element has already marked
        // the event handled.
        grid.AddHandler(Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => SaveLater(grid)), true);
        // Двойной клик по разделителю: столбец ставится по содержимому,
        // итоговая ширина видна только после перекладки, она и должна сохраниться.
        grid.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, args) =>
            {
                // A double-click counts only when the clicked element sits inside a Thumb below
                // the grid.
                if (args.ClickCount == 2 && args.OriginalSource is DependencyObject element
                    && FindThumb(element) != null)
                    SaveLater(grid);
            }), true);
    }

    /// <summary>
    /// Walks up through TreeWalk.Parent and stops at the grid, so a Thumb outside the grid is never
    /// found; returns null if no Thumb is on the way.
    /// </summary>
    private static Thumb? FindThumb(DependencyObject element)
    {
        while (element != null && element is not DataGrid)
        {
            if (element is Thumb thumb)
                return thumb;
            element = TreeWalk.Parent(element);
        }
        return null;
    }

    /// <summary>Заново применяет к колонкам грида сохранённые ширины.</summary>
    public static void Reapply(DataGrid grid) => _ = ApplyAsync(grid);

    private static async Task ApplyAsync(DataGrid grid)
    {
        string key = GetKey(grid)!;
        var saved = await LoadAsync();
        // LoadAsync returns null when no App is running. If the key has no entry, the widths set
        // in markup stay.
        if (saved == null || !saved.TryGetValue(key, out string[]? widths))
            return;
        var columns = OwnColumns(grid);
        // Saved entries are matched by position, and any surplus on either side is ignored. For
        // example, 5 saved strings on 4 columns set only the first 4.
        for (int i = 0; i < columns.Count && i < widths.Length; i++)
            if (Lengths.ConvertFromInvariantString(widths[i]) is DataGridLength width)
                columns[i].Width = width;
    }

    /// <summary>Сохраняет после перекладки грида, когда новая ширина уже посчитана.</summary>
    private static void SaveLater(DataGrid grid)
    {
        // Background priority runs after layout, so the width from a drag or auto-fit is already
        // in place when it is read.
        grid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Func<Task>(() => SaveAsync(grid)));
    }

    private static async Task SaveAsync(DataGrid grid)
    {
        string key = GetKey(grid)!;
        var saved = await LoadAsync();
        // Updates the cached dictionary in place, so other grids' entries are kept and a later
        // apply sees the new value without reading the setting again. Widths are rounded: 123.456
        // px becomes 123, 1.23456* becomes 1.23*.
        saved[key] = OwnColumns(grid)
            .Select(c => Lengths.ConvertToInvariantString(Rounded(c.Width)) ?? "Auto")
            .ToArray();
        await App.Services.GetRequiredService<SettingsService>().SetAsync("Ui.Columns",
            System.Text.Json.JsonSerializer.Serialize(saved));
    }

    /// <summary>
    /// Apply and save use the same filter, so saved positions line up with columns.
    /// </summary>
    private static List<DataGridColumn> OwnColumns(DataGrid grid) =>
        grid.Columns.Where(c => !ColumnFold.IsMore(c)).ToList();

    /// <summary>Пиксельная ширина округляется до целых, звёздочная - до сотых,
    /// остальные сохраняются как есть.</summary>
    private static DataGridLength Rounded(DataGridLength width) => width.UnitType switch
    {
        DataGridLengthUnitType.Pixel => new(Math.Round(width.Value)),
        DataGridLengthUnitType.Star => new(Math.Round(width.Value, 2), DataGridLengthUnitType.Star),
        _ => width
    };

    /// <summary>Сохранённые ширины, читаются из настроек один раз на запуск.</summary>
    private static Dictionary<string, string[]>? _saved;
    /// <summary>
    /// Shared load task, so calls that arrive before the first read ends await that same read.
    /// </summary>
    private static Task? _loading;

    private static async Task<Dictionary<string, string[]>> LoadAsync()
    {
        if (_saved != null)
            return _saved;
        if (Application.Current is not App)   // в процессе теста без Run() приложения нет
            return null!;
        _loading ??= Task.Run(async () =>
        {
            string? raw = await App.Services.GetRequiredService<SettingsService>().GetAsync("Ui.Columns");
            try
            {
                // A blank setting, or JSON null, starts an empty dictionary.
                _saved = string.IsNullOrWhiteSpace(raw)
                    ? []
                    : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(raw) ?? [];
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON is dropped, and the next save overwrites it.
                _saved = [];
            }
        });
        await _loading;
        return _saved!;
    }
}
