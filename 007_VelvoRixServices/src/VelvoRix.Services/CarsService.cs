/*
 * Records that carry car details and client ownership periods, plus an exception that reports
 * which car and owner already hold a plate number or VIN.
 */
using System;

namespace VelvoRix.Services;

public sealed record CarData(
	int Id,
	string Make,
	string Model,
	int? Year,
	string PlateNumber,
	string Vin,
	string Color,
	string Engine,
	string Comment)
{
	/// <summary>
	/// Not a positional parameter, so it is set only by an object initializer and is left out of
	/// deconstruction.
	/// </summary>
	public int? Version { get; init; }
}

public sealed record OwnershipItem(string ClientName, DateTime From, DateTime? To);

/// <summary>Госномер или VIN новой машины уже записан за машиной другого клиента.</summary>
public sealed class CarBelongsToAnotherClientException(int carId, string carTitle, string ownerName)
	: ServiceException($"Автомобиль {carTitle} уже есть у клиента «{ownerName}».")
{
	/// <summary>
	/// The car id is kept only here, not in the message.
	/// </summary>
	public int CarId { get; } = carId;
	public string OwnerName { get; } = ownerName;
}
