/*
 * Immutable record pairing heard text with optional client, car, mileage and complaint fields and
 * a read-only work list.
 */
namespace VelvoRix.Phone.Contracts;

using System.Collections.Generic;

public sealed record VoiceOrderDto(
    string Heard,
    int? ClientId,
    string? ClientName,
    string? ClientPhone,
    int? CarId,
    string? CarText,
    int? Mileage,
    string? Complaint,
    IReadOnlyList<VoiceWorkDto> Works);
