/*
 * Carries a client card's fields into ClientService.SaveAsync, where Id 0 creates a new client,
 * Version goes to ExpectVersion, and a null ClosingDocs keeps the stored value.
 */
using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>Данные для карточки «Клиент» (физлицо или юрлицо).</summary>
public sealed record ClientData(
    int Id,
    ClientType Type,
    string Name,
    string? Phone,
    string? Phone2,
    string? Email,
    string? Inn,
    string? Kpp,
    string? Address,
    string? Comment,
    ClosingDocs? ClosingDocs = null)
{
    public int? Version { get; init; }
}
