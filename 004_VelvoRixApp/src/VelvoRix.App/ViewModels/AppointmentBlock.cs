/*
 * Holds one appointment's rectangle on a time grid, as placed by the caller, with the display text
 * built from it. Only IsSelected can change after construction, and it raises change
 * notifications. Order texts come from the optional AppointmentOrderInfo. The footer texts instead
 * read the appointment's own WorkOrderId and the column text.
 */
using System.Linq;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Запись на сетке: её прямоугольник, подписи и выделение.</summary>
public sealed partial class AppointmentBlock : ObservableObject
{
    public AppointmentBlock(
        Appointment appointment,
        double top,
        double height,
        double left,
        double width,
        string? overlapText,
        string columnText,
        AppointmentOrderInfo? order = null,
        bool isPast = false)
    {
        IsPast = isPast;
        Order = order;
        Appointment = appointment;
        Top = top;
        Height = height;
        Left = left;
        Width = width;
        OverlapText = overlapText;
        ColumnText = columnText;
    }

    public bool IsPast { get; }

    public AppointmentOrderInfo? Order { get; }

    public bool HasOrderInfo => Order is not null;
    /// <summary>
    /// False when there is no order or the list is empty.
    /// </summary>
    public bool HasOrderWorks => Order?.Works is { Count: > 0 };
    public bool HasOrderParts => Order?.Parts is { Count: > 0 };
    /// <summary>
    /// Each entry gets its own line with a bullet prefix; empty without an order.
    /// </summary>
    public string OrderWorksText => Order is null ? "" : string.Join("\n", Order.Works.Select(w => "• " + w));
    public string OrderPartsText => Order is null ? "" : string.Join("\n", Order.Parts.Select(p => "• " + p));

    public string OrderHeading =>
        Order is null
            ? ""
            : $"Наряд № {Order.OrderId} · {AuditFormatter.EnumCaption(Order.Status)}";

    /// <summary>
    /// Cases are checked top to bottom, so a zero Total wins even if Due is set. With Total 5000
    /// and Due 2000 the text reads "К оплате 2000 из 5000" in rouble format; with Due 0 it shows
    /// the paid-in-full line with Total.
    /// </summary>
    public string OrderMoneyText =>
        Order switch
        {
            null => "",
            { Total: 0 } => "Сумма пока 0 ₽",
            { Due: > 0 } => $"К оплате {Money.FormatRub(Order.Due)} из {Money.FormatRub(Order.Total)}",
            _ => $"Оплачено — {Money.FormatRub(Order.Total)}",
        };

    /// <summary>
    /// The toolkit generates the public IsSelected property with change notification from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public Appointment Appointment { get; }
    public double Top { get; }
    public double Height { get; }
    public double Left { get; }
    public double Width { get; }
    public string? OverlapText { get; }
    public bool HasOverlap => OverlapText is not null;
    public string TimeText => $"{Appointment.Start:HH:mm}–{Appointment.End:HH:mm}";
    /// <summary>
    /// The linked client's name wins over the typed name; empty when neither is set.
    /// </summary>
    public string ClientText => Appointment.Client?.Name ?? Appointment.ClientName ?? "";
    public string CarText => Appointment.Car is { } car ? car.Title : Appointment.CarText ?? "";
    /// <summary>
    /// The appointment's own phone is preferred over the client's, and blank pieces are dropped.
    /// With only car and reason set this gives "car · reason".
    /// </summary>
    public string Details => string.Join(" · ", new[] { CarText, Appointment.Reason, Appointment.Phone ?? Appointment.Client?.Phone }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// A shorter card variant that is comma-separated and has no phone.
    /// </summary>
    public string CardDetails => string.Join(", ", new[] { CarText, Appointment.Reason }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public string ColumnText { get; }
    /// <summary>
    /// Reads the appointment itself, independent of whether Order info was passed.
    /// </summary>
    public bool HasOrder => Appointment.WorkOrderId is not null;
    public string OrderText => HasOrder ? $"наряд № {Appointment.WorkOrderId}" : "";
    public bool HasFooter => !string.IsNullOrEmpty(ColumnText) || HasOrder;
    /// <summary>
    /// The " · " separator appears only after column text, giving "column · наряд № N" or just
    /// "наряд № N".
    /// </summary>
    public string OrderPart => HasOrder ? (string.IsNullOrEmpty(ColumnText) ? "" : " · ") + OrderText : "";
}
