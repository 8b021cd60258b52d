using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка журнала звонков в кабинете клиента.</summary>
public sealed record CallLine(
    string When, string Kind, bool Missed, string? Number, string Duration, string? Employee);
