/*
 * Records for a versioned catalog of makes, each with a country and its models.
 */
using System.Text.Json;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

public sealed record CarCatalogFile(int Version, List<CarCatalogMake> Makes);
public sealed record CarCatalogMake(string Name, string Country, List<string> Models, string? Kind = null)
{
    /// <summary>
    /// Only the exact lowercase "truck" and "special" map to other kinds; null or any other text
    /// yields Car.
    /// </summary>
    public VehicleKind VehicleKind => Kind switch
    {
        "truck" => VehicleKind.Truck,
        "special" => VehicleKind.Special,
        _ => VehicleKind.Car,
    };
}
