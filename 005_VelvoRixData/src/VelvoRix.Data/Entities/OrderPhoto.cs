using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Снимок, сделанный при приёме машины. Сам снимок лежит в отдельной таблице — в этой только то, чем его находят в просмотре.</summary>
[Caption("Снимок при приёмке")]
public class OrderPhoto : EntityBase, IHasTitle
{
    [Caption("Наряд")]
    public int WorkOrderId { get; set; }
    public WorkOrder? WorkOrder { get; set; }

    /// <summary>Что на нём.</summary>
    [Caption("Что снято")]
    public PhotoKind Kind { get; set; }

    /// <summary>Когда снято.</summary>
    [Caption("Снято")]
    public DateTime TakenAt { get; set; }

    /// <summary>С какого компьютера пришло.</summary>
    [Caption("Компьютер")]
    public string Pc { get; set; } = "";

    [Caption("Снял")]
    public int? EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    /// <summary>Имя файла.</summary>
    [AuditIgnore]
    public string FileName { get; set; } = "";

    /// <summary>Размер в байтах.</summary>
    [AuditIgnore]
    public long Size { get; set; }

    [NotMapped]
    public string Title => $"Снимок к наряду № {WorkOrderId}";
}

/// <summary>Сам снимок отдельно от строки просмотра.</summary>
public class OrderPhotoData
{
    public int Id { get; set; }

    public OrderPhoto? Photo { get; set; }

    /// <summary>Снимок в jpeg.</summary>
    public byte[] Jpeg { get; set; } = [];
}
