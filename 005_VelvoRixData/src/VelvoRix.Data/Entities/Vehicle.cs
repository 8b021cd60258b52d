/*
 * A vehicle directory: each make holds a Models list, and each model points back to its make by
 * id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Марка (производитель) автомобиля.</summary>
[Caption("Марка авто")]
public class CarMake : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Марка")]
    public string Name { get; set; } = "";

    [Caption("Страна")]
    public string? Country { get; set; }

    [Caption("Вид техники")] public VehicleKind Kind { get; set; }

    public List<CarModel> Models { get; set; } = [];

    [NotMapped] public string Title => Name;
}

/// <summary>Модель автомобиля в справочнике.</summary>
[Caption("Модель авто")]
public class CarModel : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Марка")]
    public int CarMakeId { get; set; }
    public CarMake? CarMake { get; set; }

    [Caption("Модель")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Depends on the navigation being loaded: with CarMake null the title is only Name, otherwise
    /// "Make Model".
    /// </summary>
    [NotMapped]
    public string Title => CarMake is null ? Name : CarMake.Name + " " + Name;
}
