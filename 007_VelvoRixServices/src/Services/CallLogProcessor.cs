using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>Display-layer projection for a single call.</summary>
public sealed record CallLogItem(
    PhoneCall  Call,
    string     ClientName,
    string     EmployeeName,
    int        Times = 1);

/// <summary>Flat slim item that carries ClientId for call-card navigation.</summary>
public sealed record CallListItem(
    PhoneCall Call,
    int?      ClientId,
    string    ClientName,
    string    EmployeeName);
