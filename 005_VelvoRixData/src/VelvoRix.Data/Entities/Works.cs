/*
 * A price list of works grouped into work groups, with default executors at both levels.
 * ExecutorsText shows a work's own executors, or the group's when the work has none. Quantities
 * and norm hours are stored in thousandths: 1000 means one unit or one hour. Both executor classes
 * build the same share-based title.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Группа работ. Просто категория для удобства поиска в прайсе.</summary>
[Caption("Группа работ")]
public class WorkGroup : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Nullable, so a group can have no hour rate.
    /// </summary>
    [Caption("Стоимость нормо-часа")] [Money] public long? HourRate { get; set; }

    public List<WorkGroupDefaultExecutor> DefaultExecutors { get; set; } = [];

    [NotMapped] public string Title => Name;
}

/// <summary>Работа из прайса.</summary>
[Caption("Работа")]
public class Work : SoftDeletableEntity, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    [Caption("Группа")]
    public int? WorkGroupId { get; set; }
    public WorkGroup? WorkGroup { get; set; }

    [Caption("Цена")] [Money]
    public long Price { get; set; }

    [Caption("Норма, ч")] [Quantity]
    public long? NormHours { get; set; }

    /// <summary>
    /// Besides its own role, FixedPrice adds the " · фикс." mark in NormText.
    /// </summary>
    [Caption("Фиксированная цена")] public bool FixedPrice { get; set; }

    [Caption("Примечание")] public string? Note { get; set; }

    [Caption("Парная")] public bool IsPaired { get; set; }

    /// <summary>В прайс попадают только активные.</summary>
    [Caption("В прайсе")] public bool IsActive { get; set; } = true;

    public List<WorkDefaultExecutor> DefaultExecutors { get; set; } = [];

    [NotMapped]
    public string ExecutorsText
    {
        // Не проставлены — берём из группы.
        get
        {
            // Needs WorkGroup and its executors loaded; if the group is null or has none, the
            // work's own list is used, and an empty list gives "".
            if (DefaultExecutors.Count == 0 && WorkGroup?.DefaultExecutors is { Count: > 0 } fromGroup)
                return string.Join(", ", fromGroup.Select(e => e.Title)) + " (группа)";
            return string.Join(", ", DefaultExecutors.Select(e => e.Title));
        }
    }

    /// <summary>Обычная работа — одна единица; парная — две.</summary>
    [NotMapped] public long DefaultQuantity => IsPaired ? 2000 : 1000;

    [NotMapped] public string PairedText => IsPaired ? "×2" : "";

    /// <summary>
    /// Hours are thousandths: NormHours 1500 shows as 1.5, and 2000 shows as 2 because "0.#" drops
    /// the trailing zero; null gives "".
    /// </summary>
    [NotMapped] public string NormText => NormHours is not { } h ? "" : (h / 1000m).ToString("0.#") + (FixedPrice ? " · фикс." : "");

    [NotMapped] public string Title => Name;
}

/// <summary>Исполнитель по умолчанию для работы.</summary>
[Caption("Исполнитель по умолчанию")]
public class WorkDefaultExecutor : EntityBase, IHasTitle
{
    [Caption("Работа")]
    public int WorkId { get; set; }
    public Work? Work { get; set; }

    [Caption("Сотрудник")]
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    [Caption("Доля, %")]
    public decimal SharePercent { get; set; }

    /// <summary>
    /// A share of exactly 100 shows only the name, or "" when Employee is not loaded; 50 shows as
    /// "Name 50 %".
    /// </summary>
    [NotMapped]
    public string Title => SharePercent == 100 ? Employee?.FullName ?? ""
        : $"{Employee?.FullName} {SharePercent:0.##} %";
}

/// <summary>Исполнитель по умолчанию, привязанный к группе работ. Если для работы исполнители не заданы, берётся из её группы.</summary>
[Caption("Исполнитель группы работ")]
public class WorkGroupDefaultExecutor : EntityBase, IHasTitle
{
    [Caption("Группа")]
    public int WorkGroupId { get; set; }
    public WorkGroup? WorkGroup { get; set; }

    [Caption("Сотрудник")]
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    [Caption("Доля, %")]
    public decimal SharePercent { get; set; }

    /// <summary>
    /// Same rule as WorkDefaultExecutor.Title; with Employee null and a share of 30, the result is
    /// " 30 %".
    /// </summary>
    [NotMapped]
    public string Title => SharePercent == 100 ? Employee?.FullName ?? ""
        : $"{Employee?.FullName} {SharePercent:0.##} %";
}
