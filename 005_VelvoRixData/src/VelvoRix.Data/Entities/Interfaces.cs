/*
 * Small contracts that entities implement for titles, names, soft deletion and versioning, plus
 * QuantityScale, the fixed factor 1000 used for quantities.
 */
namespace VelvoRix.Data.Entities;

public interface IHasTitle
{
   string Title { get; }
}

public interface INamed
{
   string Name { get; set; }
}

public interface ISoftDeletable
{
   bool IsDeleted { get; set; }
   DateTime? DeletedAt { get; set; }
   int? DeletedById { get; set; }
}

public interface IVersioned
{
   int Version { get; set; }
}

public static class QuantityScale
{
   public const long One = 1000L;
}
