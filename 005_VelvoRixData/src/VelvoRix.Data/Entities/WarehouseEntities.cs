/*
 * Reference data for the warehouse: product groups, units with a fractional-quantity flag, and
 * markup rules keyed by a purchase price threshold.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Группа товаров и запчастей.</summary>
[Caption("Группа товаров")]
public class ProductGroup : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    [NotMapped] public string Title => Name;
}

/// <summary>Единица измерения.</summary>
[Caption("Единица измерения")]
public class Unit : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Обозначение")]
    public string Name { get; set; } = "";

    [Caption("Дробное количество")]
    public bool IsFractional { get; set; }

    [NotMapped] public string Title => Name;
}

/// <summary>Правило наценки.</summary>
[Caption("Наценка")]
public class MarkupRule : EntityBase, IHasTitle
{
    /// <summary>
    /// Divides by 100 before display: a FromPrice of 150000 shows as "от 1500 ₽", and 150050 as "от
    /// 1500.5 ₽" in the current culture's format.
    /// </summary>
    [NotMapped]
    public string Title => $"от {(decimal)FromPrice / 100:0.##} ₽";

    [Caption("Закупка от")]
    [Money]
    public long FromPrice { get; set; }

    [Caption("Наценка, %")]
    public decimal Percent { get; set; }

    /// <summary>
    /// Defaults to 100 in the same units as FromPrice, which Title would show as 1 ₽.
    /// </summary>
    [Caption("Округление до")]
    [Money]
    public long RoundTo { get; set; } = 100;
}
