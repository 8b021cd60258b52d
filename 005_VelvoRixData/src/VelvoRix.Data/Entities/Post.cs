/*
 * A service bay with a sort order, and an active flag that defaults to true; its title is its
 * name.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Пост в сервисе.</summary>
[Caption("Пост")]
public class Post : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    [Caption("Порядок")]
    public int SortOrder { get; set; }

    [Caption("Работает")]
    public bool IsActive { get; set; } = true;

    [NotMapped] public string Title => Name;
}
