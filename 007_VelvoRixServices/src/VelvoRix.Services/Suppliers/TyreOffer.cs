/*
 * Immutable records pair a tyre with its supplier offers and hold size parameters for tyre and
 * disk queries.
 */
using System.Collections.Generic;

namespace VelvoRix.Services.Suppliers;

public sealed record TyreOffer(
    string Code,
    string Brand,
    string Model,
    string Name,
    string? Season,
    bool? Studded,
    IReadOnlyList<SupplierOffer> Offers);

public sealed record TyreQuery(decimal Width, decimal? Height, decimal Diameter, bool? Studded = null);

/// <summary>
/// Diameter is the only non-nullable parameter here.
/// </summary>
public sealed record DiskQuery(decimal? Width, decimal Diameter, int? Bolts = null,
    decimal? BoltCircle = null, decimal? Et = null, decimal? Dia = null);
