using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Что подсказывать в поиске, пока набирают слова.</summary>
[Caption("Выбор в поиске")]
public class SearchChoice : EntityBase, IHasTitle
{
    [AuditIgnore] public string Kind { get; set; } = "";
    [AuditIgnore] public string Query { get; set; } = "";
    [AuditIgnore] public int ItemId { get; set; }
    [AuditIgnore] public int Count { get; set; }
    [AuditIgnore] public DateTime LastUsed { get; set; }

    [NotMapped]
    public string Title => $"«{Query}» → {Kind} {ItemId}";
}

#region Обмен с АИ

/// <summary>Вопрос к АИ и ответ на него.</summary>
public class AiJob
{
    public int Id { get; set; }
    public string Kind { get; set; } = "";
    public string Key { get; set; } = "";
    public string Request { get; set; } = "";
    public AiJobState State { get; set; }
    public string? Answer { get; set; }
    public string? Error { get; set; }
    public string? AskedBy { get; set; }
    public string? AnsweredBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
}

#endregion

#region Подписи и журнал действий

/// <summary>Подпись сущности, свойства или поля формы понятными словами.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
public sealed class CaptionAttribute(string text) : Attribute
{
    public string Text { get; } = text;
}

/// <summary>Свойство, значение которого скрывается в журнале.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AuditMaskedAttribute : Attribute { }

/// <summary>Свойство, которое не попадает в журнал.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AuditIgnoreAttribute : Attribute { }

/// <summary>Колонка просмотра, в которой это количество, а не деньги.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class QuantityAttribute : Attribute { }

/// <summary>Колонка просмотра и сетки, в которой деньги.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MoneyAttribute : Attribute { }

/// <summary>Одна запись журнала: кто и что сделал с чем.</summary>
public class AuditLogEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public int? EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public AuditAction Action { get; set; }
    /// <summary>Подпись типа записи.</summary>
    public string EntityType { get; set; }
    /// <summary>Ключ записи.</summary>
    public int? EntityId { get; set; }
    /// <summary>Название записи.</summary>
    public string? EntityTitle { get; set; }
    /// <summary>Что именно изменилось.</summary>
    public string? Details { get; set; }
    public int? WorkOrderId { get; set; }
}

#endregion
