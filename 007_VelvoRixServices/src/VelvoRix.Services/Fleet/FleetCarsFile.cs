using System.Globalization;
using System.Text;
using VelvoRix.Services.Reports;

namespace VelvoRix.Services.Fleet;

/// <summary>What a fleet's car file is allowed to look like.
///
/// It only has to know cars — one row per car: a state plate, a make, a
/// model, a year, a VIN/body number, a colour, a note. Columns in any order
/// and under any of the usual names (one column «Машина» is as welcome as a
/// separate «Марка» and «Модель» column), empty lines skipped.</summary>
internal static class FleetCarsFile
{
    public static readonly string[] Headers =
    [
        "Госномер", "Марка", "Модель", "Год", "VIN / номер кузова", "Цвет", "Комментарий",
    ];

    public static ReportTable Template(string client) =>
        new("Машины парка — " + client,
            "По строке на машину. Обязательно — марка (или «Марка и модель») и госномер "
          + "или VIN. Остальное — по желанию.",
            [.. Headers.Select(h => new ReportColumn(h, ReportColumnKind.Text))]);

    private enum Column { Plate, Make, Model, MakeModel, Year, Vin, Color, Comment }

    private static readonly Dictionary<string, Column> Names = new()
    {
        ["госномер"] = Column.Plate, ["гномер"] = Column.Plate, ["гн"] = Column.Plate,
        ["номер"] = Column.Plate, ["госрегзнак"] = Column.Plate, ["регзнак"] = Column.Plate,
        ["регистрационныйзнак"] = Column.Plate, ["государственныйномер"] = Column.Plate,
        ["госрегномер"] = Column.Plate, ["номеравтомобиля"] = Column.Plate,

        ["марка"] = Column.Make, ["маркатс"] = Column.Make, ["маркаавтомобиля"] = Column.Make,
        ["модель"] = Column.Model, ["модельтс"] = Column.Model,
        ["маркаимодель"] = Column.MakeModel, ["маркамодель"] = Column.MakeModel,
        ["автомобиль"] = Column.MakeModel, ["тс"] = Column.MakeModel,
        ["транспортноесредство"] = Column.MakeModel, ["машина"] = Column.MakeModel,

        ["год"] = Column.Year, ["годвыпуска"] = Column.Year,

        ["vin"] = Column.Vin, ["вин"] = Column.Vin, ["vinномеркузова"] = Column.Vin,
        ["номеркузова"] = Column.Vin, ["vinкод"] = Column.Vin,
        ["идентификационныйномер"] = Column.Vin, ["vinномер"] = Column.Vin,

        ["цвет"] = Column.Color,

        ["комментарий"] = Column.Comment, ["примечание"] = Column.Comment,
    };

    public static List<FleetCarRow> Parse(List<List<object[]>> sheets, List<string> problems)
    {
        // first sheet with a header row among its first 30 rows — a note
        // above the header stays a note.
        foreach (var rows in sheets)
        {
            // Only the first 30 rows of each sheet are tried as a header, and the first sheet that
            // yields one is the only sheet read.
            for (var headerAt = 0; headerAt < Math.Min(rows.Count, 30); headerAt++)
            {
                var columns = Recognize(rows[headerAt]);
                // A header needs two recognised columns, one of them a plate or VIN. A row that
                // fails this is taken as a note, and the next row is tried.
                if (columns.Count < 2 || (!columns.ContainsValue(Column.Plate) && !columns.ContainsValue(Column.Vin)))
                    continue;
                if (!columns.ContainsValue(Column.Make) && !columns.ContainsValue(Column.MakeModel))
                    continue;

                // Maps each column to its cell index. ToDictionary never meets a duplicate column,
                // because Recognize keeps one cell per column.
                var by = columns.ToDictionary(c => c.Value, c => c.Key);
                var cars = new List<FleetCarRow>();
                for (var at = headerAt + 1; at < rows.Count; at++)
                {
                    var r = rows[at];
                    // A row shorter than the header gives null for the cells it lacks.
                    string? Get(Column c) =>
                        by.TryGetValue(c, out var i) && i < r.Length ? Text(r[i]) : null;

                    // at + 1 makes Row the sheet's 1-based row number, so index 11 reads as
                    // «Строка 12».
                    var car = new FleetCarRow(
                        at + 1, Get(Column.Plate), Get(Column.Make), Get(Column.Model), Get(Column.MakeModel),
                        null, Get(Column.Year), Get(Column.Vin), Get(Column.Color), Get(Column.Comment));
                    // Only a row empty in every column is dropped. YearText counts here, so a row
                    // holding just a year survives.
                    if (new[] { car.Plate, car.Make, car.Model, car.MakeModel, car.YearText, car.Vin, car.Color, car.Comment }
                        .All(string.IsNullOrWhiteSpace))
                        continue;

                    // YearText keeps what was written even when Year comes out null.
                    cars.Add(car with { Year = Year(car.YearText) });
                }
                return cars;
            }
        }

        throw new ServiceException("В файле не нашлась строка заголовков — «Госномер» (или «VIN») и «Марка». "
                                 + "Возьмите шаблон: «Шаблон Excel…» рядом с кнопкой загрузки.");
    }

    /// header cells that name a column — matched forgivingly: "Госномер",
    /// "Марка и модель", "Год выпуска", "VIN", "VIN номер кузова"…
    private static Dictionary<int, Column> Recognize(object[] row)
    {
        var found = new Dictionary<int, Column>();
        for (var i = 0; i < row.Length; i++)
        {
            var text = Text(row[i]);
            if (text is null) continue;
            // When two cells map to one column, the leftmost wins and later ones are ignored.
            if (Names.TryGetValue(Key(text), out var column) && !found.ContainsValue(column))
                found[i] = column;
        }
        return found;
    }

    /// a header in any spelling lands on the same key: lower-case, ё as е,
    /// letters and digits only.
    private static string Key(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.ToLowerInvariant().Replace('ё', 'е'))
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// cell text without a trailing «.0» the way a numeric VIN or year comes
    /// out of a spreadsheet reader.
    private static string? Text(object? value) => value switch
    {
        null => null,
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15
            ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString(CultureInfo.InvariantCulture),
        DateTime date => date.Year.ToString(CultureInfo.InvariantCulture),
        _ => value.ToString()?.Trim() is { Length: > 0 } text ? text : null,
    };

    /// <summary>
    /// The bounds are inclusive. "19" or "2019.5" give null rather than a guessed year.
    /// </summary>
    private static int? Year(string? text) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)
        && year is >= 1950 and <= 2100 ? year : null;
}
