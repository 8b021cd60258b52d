using System;

namespace VelvoRix.Services;

/// <summary>A row in the recycle bin — one soft-deleted entity.</summary>
public sealed record RecycleBinItem(
    Type EntityType,
    string TypeCaption,
    int Id,
    string Title,
    DateTime? DeletedAt,
    int? DeletedById)
{
    /// <summary>
    /// Not a constructor parameter; set via initializer, otherwise stays null.
    /// </summary>
    public string? DeletedBy { get; init; }
}
