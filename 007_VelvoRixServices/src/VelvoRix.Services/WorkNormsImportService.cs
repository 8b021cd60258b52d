using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>Строка таблицы норм: работа, её норма и найденная в справочнике карточка (null — работы ещё нет).</summary>
public sealed record NormRow(int Line, string? Group, string Name, long Hours, long? Price, Work? Work);

/// <summary>Разобранный файл норм.</summary>
public sealed record NormsFile(IReadOnlyList<NormRow> Rows, IReadOnlyList<string> Skipped)
{
    public int Known => Rows.Count(r => r.Work != null);
    public int Unknown => Rows.Count(r => r.Work == null);
}

/// <summary>Итог загрузки норм в справочник.</summary>
public sealed record NormsLoaded(int Updated, int Added, int Unchanged, int FixedPrice, IReadOnlyList<string> Failed);

/// <summary>
/// Нормы из Excel — тем же путём, что прайс и стоимость работ там же: разобрать файл и обновить справочник.
/// Работу ищем по точному совпадению наименования; работы из файла, которой ещё нет, добавляем как новые.
/// В аккорд (нормо-часах) фиксированные по цене работы файл не берётся — они считаются чек-листом, не временем.
/// </summary>
public sealed class WorkNormsImportService(IDbContextFactory<AppDbContext> dbFactory,
    WorkCatalogService works, NormHoursService normHours)
{
    /// <summary>Читает файл норм и сверяет его с текущим справочником. Изменений не вносит.</summary>
    public async Task<NormsFile> ReadAsync(string path)
    {
        var file = Path.GetFileName(path);
        foreach (var rows in ExcelSheets.Read(path))
        {
            var parsed = Parse(rows);
            if (parsed is not { } found) continue;
            return await MatchAsync(found);
        }
        throw new ServiceException($"В файле «{file}» не нашлась таблица норм — строка с колонками «Работа» (или «Наименование») и «Норма» (или «Н/ч», «Нормо-часы»).");
    }

    /// <summary>
    /// Собирает строки после заголовка, в котором есть названия работ и норм.
    /// Пустую строку внутри пропускаем: в реальных файлах норм под именем на строку ниже идёт строка материалов.
    /// </summary>
    internal static (List<NormRow> Rows, List<string> Skipped)? Parse(IReadOnlyList<object?[]> rows)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var titles = rows[i].Select(c => Text(c)?.ToLowerInvariant()).ToList();
            int Column(string[] words) => titles.FindIndex(t => Has(t, words));
            var name = Column(NameTitles);
            var hours = titles.FindIndex(t => Has(t, HourTitles) && !Has(t, PriceTitles));
            if (name < 0 || hours < 0 || name == hours) continue;
            var group = Column(GroupTitles);
            var price = titles.FindIndex(t => Has(t, PriceTitles) && !Has(t, HourTitles));

            var data = new List<NormRow>();
            var skipped = new List<string>();
            for (var r = i + 1; r < rows.Count; r++)
            {
                var row = rows[r];
                var title = Text(Cell(row, name));
                if (title is null) continue;
                if (Hours(Cell(row, hours)) is not { } norm || norm <= 0)
                {
                    skipped.Add($"строка {r + 1}: «{title}» — нет нормы");
                    continue;
                }
                var money = Number(Cell(row, price));
                data.Add(new NormRow(r + 1, group >= 0 ? Text(Cell(row, group)) : null, title, norm,
                    money is > 0 ? (long)Math.Round(money.Value * 100, MidpointRounding.AwayFromZero) : null, null));
            }
            return (data, skipped);
        }
        return null;
    }

    /// <summary>Подбирает к строкам норм имеющиеся работы справочника.</summary>
    internal async Task<NormsFile> MatchAsync((List<NormRow> Rows, List<string> Skipped) file)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var all = await db.Works.AsNoTracking().Include(w => w.WorkGroup).Include(w => w.DefaultExecutors).ToListAsync();

        var taken = new Dictionary<string, int>();
        var rows = new List<NormRow>();
        var skipped = new List<string>(file.Skipped);
        foreach (var row in file.Rows)
        {
            var found = Find(row, all);
            var key = found is null ? Key(row.Group) + "|" + Key(row.Name) : $"#{found.Id}";
            if (taken.TryGetValue(key, out var line))
            {
                skipped.Add($"строка {row.Line}: «{row.Name}» — повтор строки {line}");
                continue;
            }
            taken[key] = row.Line;
            rows.Add(row with { Work = found });
        }
        return new NormsFile(rows, skipped);
    }

    /// <summary>Находит работу строки; неоднозначно — не находит, чтобы не подпереть её чужой нормой.</summary>
    private static Work? Find(NormRow row, List<Work> all)
    {
        var byName = all.Where(w => Key(w.Name) == Key(row.Name)).ToList();
        if (row.Group is { } group)
        {
            var byGroup = byName.Where(w => Key(w.WorkGroup?.Name) == Key(group)).ToList();
            if (byGroup is [{ } one]) return one;
        }
        // без группы берём только однозначную работу
        if (row.Group is null && byName is [{ } lone]) return lone;
        return null;
    }

    /// <summary>Обновляет нормы работ из файла. Цены не трогает — на них считается прайслист клиента.</summary>
    public async Task<NormsLoaded> ApplyAsync(NormsFile file, bool addMissing)
    {
        var byHours = (await normHours.GetAsync()).ByHours;
        var updated = 0; var added = 0; var unchanged = 0; var fixedPrice = 0;
        var failed = new List<string>();
        foreach (var row in file.Rows)
        {
            try
            {
                if (row.Work is { } w)
                {
                    // фиксированная по цене работа в аккорд не входит: её время — чек-лист, а не труд
                    if (byHours && w.FixedPrice) { fixedPrice++; continue; }
                    if (w.NormHours == row.Hours) { unchanged++; continue; }
                    await works.SaveAsync(new WorkData(w.Id, w.WorkGroup?.Name, w.Name, w.Price, w.IsActive, w.Note, null,
                        w.IsPaired, row.Hours, w.FixedPrice) { Version = w.Version });
                    updated++;
                }
                else if (addMissing)
                {
                    await works.SaveAsync(new WorkData(0, row.Group, row.Name, row.Price ?? 0, true, "Добавлена из файла норм", null, false, row.Hours, false));
                    added++;
                }
            }
            catch (ServiceException ex) { failed.Add($"строка {row.Line}: «{row.Name}» — {ex.Message}"); }
        }
        return new NormsLoaded(updated, added, unchanged, fixedPrice, failed);
    }

    private static string Key(string? text) => string.Join(' ', (text ?? "").ToLowerInvariant().Replace('ё', 'е')
        .Split((char[]?)[' ', '\t', '\u00A0'], StringSplitOptions.RemoveEmptyEntries));

    private static object? Cell(object?[] row, int column) => column < 0 || column >= row.Length ? null : row[column];

    private static string? Text(object? value) => value switch
    {
        null => null,
        string s => string.IsNullOrWhiteSpace(s) ? null : s.Trim(),
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString()?.Trim() is { Length: > 0 } t ? t : null,
    };

    private static decimal? Number(object? value) => value switch
    {
        null => null,
        double d => (decimal)d,
        string s when decimal.TryParse(s.Replace(" ", "").Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    /// <summary>
    /// Число нормо-часов из значения ячейки. Цифры нормокаталогов приходят как целые или дробные часы,
    /// «1:30» — шаблонное написание полутора часов, и его тоже относим к часам, не к минутам.
    /// </summary>
    internal static long? Hours(object? value)
    {
        decimal? hours = value is DateTime t ? (decimal)t.TimeOfDay.TotalHours
            : value is string s && s.Split(':') is [var h, var m] && int.TryParse(h, out var hh) && int.TryParse(m, out var mm)
                && mm is >= 0 and < 60 ? hh + (decimal)mm / 60
            : Number(value);
        if (hours is not { } v || v < 0 || v >= 1000) return null;
        // в тысячных долях часа, с точностью до десятой часа
        return (long)Math.Round(v * 1000 / 100, MidpointRounding.AwayFromZero) * 100;
    }

    private static readonly string[] NameTitles = ["работа", "наименование", "название", "операция", "вид работ"];
    private static readonly string[] HourTitles = ["норма", "н/ч", "нч", "нормо-час", "нормочас", "часы", "трудоёмкость", "трудоемкость", "время"];
    private static readonly string[] GroupTitles = ["группа", "раздел", "узел"];
    private static readonly string[] PriceTitles = ["цена", "стоимость"];
    internal static bool Has(string? title, string[] words) => title is not null && words.Any(w => title.Contains(w, StringComparison.Ordinal));
}
