/*
 * Builds and runs the dialog for loading clients or products from a parsed table file. The
 * factories Clients and Products pass a field enum to Create, which turns its values into integer
 * choices and pre-selects a field for each column from the service's guess. The dialog works only
 * with integer codes, and the wrapped delegates convert them back to the enum before validation
 * and import. SaveAsync sends only the columns that have a field chosen, checks the mapping first,
 * and keeps the outcome in Result for the owning window.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Import;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Окно загрузки из таблицы: файл показывает сам себя, программа расставляет колонки, а сотрудник
/// проверяет и поправляет — без «сопоставьте по порядку» и без инструкции на два экрана.
/// </summary>
public sealed partial class TableImportViewModel : EditorViewModel
{
    private const string ClientsHint = "Программа сама сопоставила колонки по названиям — проверьте, куда что пойдёт, и поправьте, если нужно. " +
                                       "Кто уже есть в программе (по ИНН, по имени и телефону), второй раз не добавится; строки только с наименованием — папки 1С — пропускаются. " +
                                       "Перед загрузкой программа сделает копию базы.";
    private const string ProductsHint = "Программа сама сопоставила колонки по названиям — проверьте, куда что пойдёт, и поправьте, если нужно. " +
                                        "Товар узнаётся по артикулу и бренду: кто уже есть, не меняется. Остаток ставится товарам, которых на складе ещё не было, — одним документом " +
                                        "инвентаризации, по закупочной цене (или сумме) из файла. Цена продажи станет ручной ценой товара; если цену нужно считать наценкой от закупочной, " +
                                        "выберите для неё «— не загружать». Перед загрузкой — копия базы.";

    /// <summary>
    /// Returns a problem text for a column-to-field map, or null when the map can be imported; it
    /// is checked before any work starts.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<int, int>, string?> _missing;
    private readonly Func<IReadOnlyDictionary<int, int>, IProgress<string>, Task<TableImportResult>> _import;
    /// <summary>
    /// Set only while an import runs, so a second submit cannot start another one.
    /// </summary>
    private bool _busy;

    private TableImportViewModel(string title, string hint, TableFile file, IReadOnlyList<TableFieldChoice> fields,
        IReadOnlyDictionary<int, int> guess, Func<IReadOnlyDictionary<int, int>, string?> missing,
        Func<IReadOnlyDictionary<int, int>, IProgress<string>, Task<TableImportResult>> import)
    {
        Title = title;
        Hint = hint;
        _missing = missing;
        _import = import;
        // Columns with no guess get GetValueOrDefault's 0, so the enum must define a value 0 for
        // First to find it. For example, a guess of {0: 3, 2: 5} on three columns leaves column 1
        // on choice 0.
        Columns = file.Columns.Select(c => new TableColumnChoice(c, fields,
            fields.First(f => f.Value == guess.GetValueOrDefault(c.Index)))).ToList();
        About = $"Файл «{file.FileName}»: строк с данными — {file.Rows.Count}, колонок — {file.Columns.Count}.";
    }

    /// <summary>Загрузка клиентов: ИНН, телефон, адреса, баланс и юр. поля.</summary>
    public static TableImportViewModel Clients(TableImportService service, TableFile file) =>
        Create("Клиенты из таблицы", ClientsHint, file,
            TableImportService.ClientFieldOf, TableImportService.Missing,
            (map, progress) => service.ClientsAsync(file, map, progress));

    /// <summary>Загрузка товаров: артикул, бренд, цены, наценка, остаток.</summary>
    public static TableImportViewModel Products(TableImportService service, TableFile file) =>
        Create("Товары из таблицы", ProductsHint, file,
            TableImportService.ProductFieldOf, TableImportService.Missing,
            (map, progress) => service.ProductsAsync(file, map, progress));

    /// <summary>Общее построение для любого типа полей.</summary>
    private static TableImportViewModel Create<TField>(string title, string hint, TableFile file,
        Func<string, TField> fieldOf, Func<IReadOnlyCollection<TField>, string?> missing,
        Func<IReadOnlyDictionary<int, TField>, IProgress<string>, Task<TableImportResult>> import)
        where TField : struct, System.Enum
    {
        // Every enum value becomes a choice, including 0, which is the "do nothing" entry.
        var choices = System.Enum.GetValues<TField>()
            .Select(f => new TableFieldChoice(System.Convert.ToInt32(f), AuditFormatter.EnumCaption(f))).ToList();
        // Сначала программа понимает файл сама; «Ничего не делать» — для всего, с чем она не знает, что делать.
        var guess = TableImportService.Guess(file, fieldOf)
            .ToDictionary(g => g.Key, g => System.Convert.ToInt32(g.Value));
        // The closures convert integer codes back into TField, so the constructor and SaveAsync
        // never need the generic type.
        return new TableImportViewModel(title, hint, file, choices, guess,
            map => missing(map.Values.Select(TableImportViewModel.Field<TField>).ToList()),
            (map, progress) => import(map.ToDictionary(m => m.Key, m => TableImportViewModel.Field<TField>(m.Value)), progress));
    }

    public override string Title { get; }
    public override double DialogWidth => 860;
    public override string SubmitCaption => "Загрузить";

    public string About { get; }
    public string? Hint { get; }
    public IReadOnlyList<TableColumnChoice> Columns { get; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>Итог после загрузки — для окна-владельца (показать и закрыть).</summary>
    public TableImportResult? Result { get; private set; }

    protected override async Task SaveAsync()
    {
        if (_busy)
        {
            // A repeated submit during a running import ends as a cancellation, not as a second
            // import.
            throw new OperationCanceledException();
        }
        // Columns left on choice 0 are left out. With the example above, the map is {0: 3, 2: 5}.
        var map = Columns.Where(c => c.Field.Value != 0).ToDictionary(c => c.Index, c => c.Field.Value);
        // Без этого — копия всей базы на весь товар, и дубликаты колонок видны заранее, а не в итоге.
        var problem = _missing(map);
        if (problem != null)
        {
            // The problem text is raised as a ServiceException before _busy is set, so nothing has
            // been imported yet.
            throw new ServiceException(problem);
        }
        _busy = true;
        try
        {
            // Progress<string> posts reports to the context it was created in, so Status is
            // updated on the thread that started the save. Result is assigned only when the import
            // succeeds.
            Result = await _import(map, new Progress<string>(text => Status = text));
        }
        finally
        {
            _busy = false;
            // Clearing Status in finally removes the last progress line whether the import
            // succeeded or threw.
            Status = null;
        }
    }

    /// <summary>Итог для сотрудника: что загружено и куда пойдут замечания.</summary>
    public static void ShowResult(TableImportResult result)
    {
        // The problems line appears only when there are problems, and the backup line only when a
        // backup path is present.
        var text = result.Summary +
                   (result.Problems.Count > 0 ? $"\n\nЗамечаний: {result.Problems.Count} — они в отчёте." : "") +
                   "\n\nОтчёт: " + result.ReportPath +
                   (result.BackupPath == null ? "" : "\nКопия базы до загрузки: " + result.BackupPath);
        if (Dialogs.Choose(text, "Готово", "Открыть отчёт") == 1)
        {
            // UseShellExecute makes the system open the report in the program associated with its
            // file type.
            Process.Start(new ProcessStartInfo(result.ReportPath) { UseShellExecute = true });
        }
    }

    /// <summary>Поле из выбранного варианта («ничего не делать» = 0 = нет в перечне полей).</summary>
    internal static TField Field<TField>(int value) where TField : struct, System.Enum
        => (TField)System.Enum.ToObject(typeof(TField), value);
}
