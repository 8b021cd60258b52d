/*
 * Pairs a customer's car with the date it came to them and formats both for display in the car
 * history.
 */
using System;
using System.Linq;
using VelvoRix.Data.Entities;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка журнала машин клиента: машина + когда она у него появилась.</summary>
public sealed record CarRow(Car Car, DateTime Since)
{
    /// <summary>
    /// Blank parts drop out with their separators, e.g. Make "Lada", Model "Vesta", Year 2020,
    /// plate "А123" gives "Lada Vesta, 2020 — А123".
    /// </summary>
    public string Title => string.Join(" — ",
        new[] { string.Join(", ", new[] { string.Join(" ", new[] { Car.Make, Car.Model }.Where(s => !string.IsNullOrWhiteSpace(s))), Car.Year?.ToString() }.Where(s => !string.IsNullOrWhiteSpace(s))), Car.PlateNumber }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Null rather than text when the VIN is blank.
    /// </summary>
    public string? Details => string.IsNullOrWhiteSpace(Car.Vin) ? null : "VIN " + Car.Vin;

    public string SinceText => $"Владелец с {Since:dd.MM.yyyy}";

    /// <summary>
    /// Objects shown directly as text display the title.
    /// </summary>
    public override string ToString() => Title;
}
