/*
 * Declares the soft-deletion base and the fleet contract entities. SoftDeletableEntity adds a
 * deleted flag, with who and when, to EntityBase, so subclasses keep removed rows in the table.
 * FleetContract and FleetDocument derive from EntityBase directly and carry no such flag. A
 * FleetDocument belongs to one contract through ContractId and covers the period from From to To.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Сущность с мягким удалением: удалённая запись остаётся в базе.</summary>
public abstract class SoftDeletableEntity : EntityBase, ISoftDeletable
{
    /// <summary>Запись удалена.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>Когда убрали запись.</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>Кто убрал запись.</summary>
    public int? DeletedById { get; set; }
}

#region Договоры и дополнительки

/// <summary>Договор с клиентом на обслуживание автопарка.</summary>
[Caption("Договор автопарка")]
public class FleetContract : EntityBase, IHasTitle
{
    [Caption("Клиент")]
    public int ClientId { get; set; }
    public Client? Client { get; set; }

    [Caption("Номер договора")] public string Number { get; set; } = "";

    [Caption("Дата договора")]
    public DateTime Date { get; set; }

    /// <summary>Отсрочка оплаты, дней.</summary>
    [Caption("Отсрочка, дней")] public int PaymentDays { get; set; }

    /// <summary>Лимит долга клиента.</summary>
    [Caption("Лимит долга"), Money]
    public long? DebtLimit { get; set; }

    [Caption("Примечание")]
    public string? Comment { get; set; }

    /// <summary>
    /// Starts true for a new contract and is the only on/off flag here, since this class has no
    /// deletion fields.
    /// </summary>
    [Caption("Действует")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Shows Number as stored, so an empty number leaves nothing between "№" and "от" before the
    /// date.
    /// </summary>
    [NotMapped] public string Title => $"Договор № {Number} от {Date:dd.MM.yyyy}";
}

/// <summary>Сводный документ по договору за период.</summary>
[Caption("Сводный документ")]
public class FleetDocument : EntityBase, IHasTitle
{
    [Caption("Договор")]
    public int ContractId { get; set; }
    public FleetContract? Contract { get; set; }

    [Caption("Номер")]
    public int Number { get; set; }

    [Caption("Дата")]
    public DateTime Date { get; set; }

    /// <summary>Начало периода.</summary>
    [Caption("С")]
    public DateTime From { get; set; }

    /// <summary>
    /// Unlike CarOwnership.To, both period bounds are required here.
    /// </summary>
    [Caption("По")]
    public DateTime To { get; set; }

    [NotMapped] public string Title => $"Сводный документ № {Number} от {Date:dd.MM.yyyy}";
}

#endregion
