/*
 * Defines the order and closing enums with their fixed string forms, plus the discount, line and
 * payment records the order DTOs embed. OrderWireNames converts OrderState and AppointmentState to
 * and from exact member-name strings and throws on anything it does not know. DiscountsDto keeps a
 * percentage per category and can derive both percentages from a single currency discount.
 */
namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Members take implicit values 0 through 9 in declaration order, so inserting or reordering
/// members changes any int-encoded status; Estimate is the default value.
/// </summary>
public enum OrderState
{
    Estimate,
    FailedCall,
    NoAnswer,
    Build,
    Canceled,
    Ready,
    Delivery,
    Closed,
    Issued,
    AwaitingAdvance
}

/// <summary>
/// Has the names of OrderState minus FailedCall, NoAnswer and Canceled, but the numbers differ
/// (Build is 1 here and 3 in OrderState), so convert by name, not by casting.
/// </summary>
public enum StatusBaseState
{
    Estimate,
    Build,
    Ready,
    Delivery,
    Closed,
    Issued,
    AwaitingAdvance
}

/// <summary>
/// Numbering starts at 1, so default(ClosingKind), which is 0, matches no member.
/// </summary>
public enum ClosingKind
{
    Inday = 1,
    Refusal = 2,
    Reschedule = 3
}

public static class OrderWireNames
{
    /// <summary>
    /// A value outside the declared members, such as (OrderState)42, throws instead of producing a
    /// string.
    /// </summary>
    public static string Wire(this OrderState state) => state switch
    {
        OrderState.Estimate => "Estimate",
        OrderState.FailedCall => "FailedCall",
        OrderState.NoAnswer => "NoAnswer",
        OrderState.Build => "Build",
        OrderState.Canceled => "Canceled",
        OrderState.Ready => "Ready",
        OrderState.Delivery => "Delivery",
        OrderState.Closed => "Closed",
        OrderState.Issued => "Issued",
        OrderState.AwaitingAdvance => "AwaitingAdvance",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown order state.")
    };

    /// <summary>
    /// Trims surrounding whitespace and then matches case-sensitively, so " Build " parses but
    /// "build" throws; null trims to null and, like empty or unknown text, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static OrderState ParseState(string? wire)
    {
        return wire?.Trim() switch
        {
            "Estimate" => OrderState.Estimate,
            "FailedCall" => OrderState.FailedCall,
            "NoAnswer" => OrderState.NoAnswer,
            "Build" => OrderState.Build,
            "Canceled" => OrderState.Canceled,
            "Ready" => OrderState.Ready,
            "Delivery" => OrderState.Delivery,
            "Closed" => OrderState.Closed,
            "Issued" => OrderState.Issued,
            "AwaitingAdvance" => OrderState.AwaitingAdvance,
            _ => throw new ArgumentOutOfRangeException(nameof(wire), wire, "Unknown order state.")
        };
    }


    public static string Wire(this AppointmentState state) => state switch
    {
        AppointmentState.Planned => "Planned",
        AppointmentState.Completed => "Completed",
        AppointmentState.Canceled => "Canceled",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown appointment state.")
    };

    /// <summary>
    /// Follows the same rules as ParseState: input is trimmed, matching is case-sensitive, and null
    /// or unknown text throws.
    /// </summary>
    public static AppointmentState ParseAppointmentState(string? wire)
    {
        return wire?.Trim() switch
        {
            "Planned" => AppointmentState.Planned,
            "Completed" => AppointmentState.Completed,
            "Canceled" => AppointmentState.Canceled,
            _ => throw new ArgumentOutOfRangeException(nameof(wire), wire, "Unknown appointment state.")
        };
    }
}

public enum DiscountCategory
{
    Work,
    Part
}

/// <summary>
/// Percent returns the byte for the given category, and With returns a copy with only that
/// category's value replaced.
/// </summary>
public sealed record DiscountsDto(byte Work, byte Part)
{
    public int Percent(DiscountCategory c) => c == DiscountCategory.Work ? Work : Part;
    public DiscountsDto With(DiscountCategory c, byte value) => c == DiscountCategory.Work ? this with { Work = value } : this with { Part = value };
    /// <summary>
    /// Splits one currency discount into two percentages: Work gets amount/total truncated to a
    /// whole percent, and Part gets the remainder left after Work's share, measured against part.
    /// For example, work 1000, part 500 and amount 100 give total 1500 and w = 6 (6.67 truncated);
    /// Work's share is then 6*1000/100 = 60, leaving 40, and 40/500*100 = 8, so the result is (6,
    /// 8).
    /// </summary>
    public static DiscountsDto FromCurrency(long work, long part, long amount)
    {
        var total = work + part;
        if (total <= 0 || amount <= 0) return new DiscountsDto(0, 0);
        if (amount >= total) return new DiscountsDto(100, 100);
        var w = (byte)Math.Clamp((double)amount / total * 100, 0, 100);
        // w*work/100 uses integer division, so Work's currency share is rounded down before it is
        // subtracted, which pushes the rounding leftover into Part.
        var p = (byte)Math.Clamp((double)(amount - w * work / 100) / part * 100, 0, 100);
        return new DiscountsDto(w, p);
    }
}

/// <summary>
/// Norm and Hours are decimal, so fractional values keep exact decimal digits, while prices are
/// whole long values.
/// </summary>
public sealed record WorkLineDto(int Id, int NormId, string Name, decimal Norm, decimal Hours, long PriceRub);
public sealed record PartLineDto(int Id, int ProductId, string Name, int Quantity, long PriceRub, long StockRub);
public sealed record ProductPickDto(int Id, string Name, long PriceRub, long StockRub, bool BarcodeScanned);

/// <summary>
/// ControlNumber is a ushort (0 to 65535), and DeviceId defaults to null, in which case it is
/// omitted when written.
/// </summary>
public sealed record PaymentDto(
    int Id,
    ushort ControlNumber,
    DateTime At,
    long AmountRub,
    Payings Method,
    string? DeviceId = null);

public enum Payings { Cash, Towns }

public sealed record ClientEditDto(int Id, string Name, string? Phone);

public sealed record CarEditDto(int Id, int ClientId, string Line, string? Vin, string? Gov);
