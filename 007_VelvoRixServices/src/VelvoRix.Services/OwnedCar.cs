using System;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Машина, которая числится за КЛИЕНТОМ (а не привязана к конкретной заявке).
/// <see cref="Since"/> — момент, когда связь клиент↔машина возникла.
/// </summary>
public sealed record OwnedCar(Car Car, DateTime Since);
