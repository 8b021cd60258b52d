/*
 * Immutable record of Id and Number strings, where Name may be null.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record DialDto(string Id, string Number, string? Name);
