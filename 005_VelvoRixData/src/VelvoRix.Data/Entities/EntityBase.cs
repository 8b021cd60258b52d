namespace VelvoRix.Data.Entities;

/// <summary>
/// Основа для сущностей сервиса.
/// </summary>
public abstract class EntityBase : IVersioned
{
    public int Id { get; set; }

    public DateTime CreatedAt { get; set; }

    public int? CreatedById { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public int? UpdatedById { get; set; }

    /// <summary>Версия записи.</summary>
    public int Version { get; set; }
}
