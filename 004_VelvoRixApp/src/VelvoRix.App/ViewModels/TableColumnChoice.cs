using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>One value of the field choice list: the field itself and what it is called.</summary>
/// <param name="Value">Field code — it is passed on to the import as is.</param>
/// <param name="Caption">What is written in the list.</param>
public sealed record TableFieldChoice(int Value, string Caption);

/// <summary>One column of the table with the chosen field next to it.</summary>
public sealed partial class TableColumnChoice : ObservableObject
{
    /// <summary>
    /// The file column is kept as it is; Index, Header and Sample read it on every access.
    /// </summary>
    private readonly Services.Import.TableColumn _column;
    /// <summary>
    /// Every column is given the same list, so every drop-down offers the same fields.
    /// </summary>
    private readonly IReadOnlyList<TableFieldChoice> _fields;

    /// <summary>Creates a column with the field chosen for it.</summary>
    /// <param name="column">The column of the file.</param>
    /// <param name="fields">Which fields to offer.</param>
    /// <param name="field">What it is at the moment.</param>
    public TableColumnChoice(Services.Import.TableColumn column, IReadOnlyList<TableFieldChoice> fields, TableFieldChoice field)
    {
        _column = column;
        _fields = fields;
        // The starting choice is expected to be one of the given fields so the list can show it
        // selected.
        Field = field;
    }

    /// <summary>Column number — it is passed on to the import as is.</summary>
    public int Index => _column.Index;

    /// <summary>Column name from the file.</summary>
    public string Header => _column.Header;

    /// <summary>A value from this column for identification.</summary>
    public string Sample => _column.Sample ?? "—";

    /// <summary>Fields that can be chosen — they are the same for all of them.</summary>
    public IReadOnlyList<TableFieldChoice> Fields => _fields;

    /// <summary>What it is.</summary>
    [ObservableProperty]
    public partial TableFieldChoice Field { get; set; }
}
