/*
 * Error reply pairing a readable message with a machine-checked code, such as "stale".
 */
namespace VelvoRix.Phone.Contracts;

public sealed record ErrorDto(string Message, string Code);
