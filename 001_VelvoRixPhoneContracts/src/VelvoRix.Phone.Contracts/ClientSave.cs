/*
 * Immutable record of IsCompany and Anyway flags plus Name and Phone.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record ClientSaveDto(bool IsCompany, string Name, string Phone, bool Anyway);
