/*
 * Immutable record carrying an id plus a client's numeric id and its Client text.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record ShowQrDto(string Id, int ClientId, string Client);
