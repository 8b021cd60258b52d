/*
 * Declares the employee entity, which keeps personal data, employment terms and access to the
 * program in one soft-deletable record. Employment ties the person to an optional Position and
 * adjusts that position's grants through GrantsAdded and GrantsRemoved; this class does not
 * combine the three. The access flags feed the computed LoginText.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Сотрудник с должностью, трудоустройством и, если нужно, доступом к программе.</summary>
[Caption("Сотрудник")]
public class Employee : SoftDeletableEntity, IHasTitle
{
    [Caption("ФИО")]
    public string FullName { get; set; } = "";
    [Caption("Телефон")]
    public string? Phone { get; set; }
    [Caption("ИНН")]
    public string? Inn { get; set; }

    #region Трудоустройство

    [Caption("Должность")]
    public int? PositionId { get; set; }
    public Position? Position { get; set; }
    [Caption("Работает с")]
    public DateTime? HiredOn { get; set; }
    /// <summary>Последний рабочий день.</summary>
    [Caption("Последний рабочий день")]
    public DateTime? LastDay { get; set; }
    /// <summary>Своя ставка за нормо-час.</summary>
    [Caption("Своя ставка за нормо-час"), Money]
    public long? HourPay { get; set; }
    /// <summary>Допуски сверх должности.</summary>
    [Caption("Добавленные допуски")]
    public Grant GrantsAdded { get; set; }
    /// <summary>Допуски, снятые с человека даже при должности, которая их даёт.</summary>
    [Caption("Снятые допуски")]
    public Grant GrantsRemoved { get; set; }

    #endregion

    #region Доступ к программе

    [Caption("Вход в программу")]
    public bool CanLogin { get; set; }
    [Caption("Урезанный вход")]
    public bool LimitedLogin { get; set; }
    [Caption("PIN"), AuditMasked]
    public string? PinHash { get; set; }
    [Caption("Ответственный за кассу")]
    public bool IsCashResponsible { get; set; }
    /// <summary>
    /// Starts true for a new employee and is separate from the inherited IsDeleted flag.
    /// </summary>
    [Caption("Работает")]
    public bool IsActive { get; set; } = true;

    #endregion

    /// <summary>
    /// CanLogin takes precedence: when it is true the text is "да" whatever LimitedLogin holds.
    /// Only with CanLogin false does LimitedLogin give "урезанный", and with both false the text is
    /// empty.
    /// </summary>
    [NotMapped]
    public string LoginText => !CanLogin ? (LimitedLogin ? "урезанный" : "") : "да";
    [NotMapped]
    public string Title => FullName;
}
