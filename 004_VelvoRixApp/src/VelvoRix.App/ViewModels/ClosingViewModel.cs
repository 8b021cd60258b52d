using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// One option of a choice — <see cref="Value"/> is what is stored; <see cref="Caption"/>
/// is what is shown.
/// </summary>
public sealed record Choice<T>(T Value, string Caption)
{
    /// <summary>
    /// Lets a plain list or combo box show the caption instead of the record's generated text.
    /// </summary>
    public override string ToString() => Caption;
}

/// <summary>
/// One access right shown as a checkbox.
/// </summary>
public sealed partial class GrantChoice : ObservableObject
{
    [ObservableProperty]
    private bool isChecked;

    /// <summary>
    /// Ticked ORs only the ticked boxes together, so when none are ticked it returns
    /// default(Grant).
    /// </summary>
    public GrantChoice(Grant grant, bool isChecked)
    {
        Grant = grant;
        IsChecked = isChecked;
    }

    /// <summary>The access right the checkbox stands for.</summary>
    public Grant Grant { get; }

    public string Caption => GrantService.Caption(Grant);

    /// <summary>A checkbox for every access right, ticked where <paramref name="ticked"/> has it.</summary>
    public static List<GrantChoice> Of(Grant ticked) =>
        [.. GrantService.All.Select(g => new GrantChoice(g, ticked.HasFlag(g)))];

    /// <summary>The ticked access rights combined.</summary>
    public static Grant Ticked(IEnumerable<GrantChoice> choices) =>
        choices.Where(c => c.IsChecked).Aggregate(default(Grant), (all, c) => all | c.Grant);
}
