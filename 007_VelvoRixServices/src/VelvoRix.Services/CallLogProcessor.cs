using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>Display-layer projection for a single call.</summary>
public sealed record CallLogItem(
    PhoneCall  Call,
    string?    ClientName,
    string?    EmployeeName,
    int        Times = 1);
