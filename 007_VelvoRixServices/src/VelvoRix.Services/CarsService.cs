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
	public int? Version { get; init; }
}

public sealed record OwnershipItem(string ClientName, DateTime From, DateTime? To);

public sealed class CarBelongsToAnotherClientException : ServiceException
{
	public int CarId { get; }
	public string OwnerName { get; }
}
