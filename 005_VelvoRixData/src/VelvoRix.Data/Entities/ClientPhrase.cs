using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Как клиенты называют то, что есть в прайсе.</summary>
[Caption("Как говорят клиенты")]
public class ClientPhrase : SoftDeletableEntity, IHasTitle
{
    /// <summary>Как говорит клиент.</summary>
    [Caption("Как говорят")]
    public string Words { get; set; } = "";

    /// <summary>Что это в прайсе.</summary>
    [Caption("Что это в прайсе")]
    public string Meaning { get; set; } = "";

    [Caption("Используется")]
    public bool IsActive { get; set; } = true;

    public int SortOrder { get; set; }

    [NotMapped]
    public string Title => $"«{Words}» → {Meaning}";
}
