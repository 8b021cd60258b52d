/*
 * Declares ExpenseCategory, a named, soft-deletable expense item whose Title simply returns Name
 * and whose IsActive starts true.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

#region Расходы

/// <summary>Статья расходов.</summary>
[Caption("Статья расходов")]
public class ExpenseCategory : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";
    [Caption("Используется")]
    public bool IsActive { get; set; } = true;

    [NotMapped]
    public string Title => Name;
}
#endregion
