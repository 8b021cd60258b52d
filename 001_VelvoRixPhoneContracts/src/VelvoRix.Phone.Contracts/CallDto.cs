/*
 * Immutable record describing one call: direction, number, start time, state, answered flag and an
 * int Seconds count.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record CallDto(
    string Id,
    bool Incoming,
    string Number,
    DateTime Started,
    CallState State,
    bool Answered,
    int Seconds);
