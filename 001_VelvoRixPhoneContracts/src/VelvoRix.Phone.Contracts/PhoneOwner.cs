/*
 * Immutable owner record holding a read-only Cars list and a ToldCarId that may be null.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record PhoneOwnerDto(int Id, string Name, string Phone, IReadOnlyList<CarDto> Cars, int? ToldCarId);
