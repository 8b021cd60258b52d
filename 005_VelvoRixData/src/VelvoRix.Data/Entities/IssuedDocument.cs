// ReSharper disable ClassNeverInstantiated.Global

using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Документы, выданные по наряду, со снимком их таблицы.</summary>
[Caption("Выданные документы")]
public class IssuedDocument : EntityBase, IHasTitle
{
    /// <summary>Наряд, по которому выданы.</summary>
    [AuditIgnore] public int WorkOrderId { get; set; }
    /// <summary>Номер документа.</summary>
    [Caption("Номер")] public int Number { get; set; }
    /// <summary>Когда выданы.</summary>
    [Caption("Дата")] public DateTime Date { get; set; }
    /// <summary>Сумма документов.</summary>
    [Caption("Сумма"), Money] public long Total { get; set; }
    /// <summary>Сколько раз выдавали заново сверх первого раза.</summary>
    [Caption("Выдано заново, раз")] public int Reissued { get; set; }
    /// <summary>Таблица документа на момент выдачи.</summary>
    [AuditIgnore] public string Snapshot { get; set; } = "";

    [NotMapped] public string Title => $"Документы № {Number} от {Date:dd.MM.yyyy} к наряду № {WorkOrderId}";
}
