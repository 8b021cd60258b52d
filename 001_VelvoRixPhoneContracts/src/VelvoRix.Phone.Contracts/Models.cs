/*
 * Immutable records that carry a repair order: its client, car, work and part lines, payments,
 * photos and totals. Money values are whole long numbers and discount percents are decimals. The
 * extra order properties are init-only and sit outside the constructor. Photos defaults to an
 * empty array, while Discounts stays null unless it is set.
 */
using System;
using System.Collections.Generic;

namespace VelvoRix.Phone.Contracts;

/// <summary>
/// A canceled payment keeps its date, account and amount, with Canceled set.
/// </summary>
public sealed record PaymentDto(DateTime Date, string Account, long Amount, bool Canceled);

/// <summary>
/// Works and parts each pair a percent with a fixed amount that may be null.
/// </summary>
public sealed record DiscountsDto(decimal WorksPercent, long? WorksAmount, decimal PartsPercent, long? PartsAmount);

public sealed record OrderDto(
    int Id,
    DateTime Date,
    OrderState Status,
    int ClientId,
    string Client,
    string Phone,
    string Car,
    string Plate,
    string Vin,
    int? Mileage,
    string Master,
    string Complaint,
    string Recommendations,
    long WorksTotal,
    long PartsTotal,
    long Discount,
    long Total,
    long Paid,
    IReadOnlyList<WorkLineDto> Works,
    IReadOnlyList<PartLineDto> Parts,
    IReadOnlyList<PaymentDto> Payments)
{
    public int Version { get; init; }

    /// <summary>Id автомобиля.</summary>
    public int? CarId { get; init; }

    /// <summary>Скидки на работы и запчасти.</summary>
    public DiscountsDto Discounts { get; init; }

    public bool Editable { get; init; }

    public bool CanRemoveLines { get; init; }

    /// <summary>Фотографии заказа.</summary>
    public IReadOnlyList<PhotoDto> Photos { get; init; } = Array.Empty<PhotoDto>();
}
