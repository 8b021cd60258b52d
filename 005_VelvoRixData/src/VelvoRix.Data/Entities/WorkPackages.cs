/*
 * A named work package owns an ordered Items list; each item can refer to a work, a product or
 * neither, with an optional price.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Комплекс работ: именованный список позиций.</summary>
[Caption("Комплекс работ")]
public class WorkPackage : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    [Caption("Комментарий")]
    public string? Comment { get; set; }

    [NotMapped] public string Title => Name;

    public List<WorkPackageItem> Items { get; set; } = [];
}

/// <summary>Строка комплекса работ.</summary>
public class WorkPackageItem
{
    public int Id { get; set; }

    public int WorkPackageId { get; set; }
    public WorkPackage WorkPackage { get; set; } = null!;

    /// <summary>
    /// WorkId and ProductId are both nullable, and nothing here stops an item from setting both.
    /// </summary>
    public int? WorkId { get; set; }
    public Work? Work { get; set; }

    public int? ProductId { get; set; }
    public Product? Product { get; set; }

    public long? Price { get; set; }

    /// <summary>
    /// Defaults to 1000, the same value Work.DefaultQuantity gives for a work that is not paired.
    /// </summary>
    public long Quantity { get; set; } = 1000;

    public int SortOrder { get; set; }
}
