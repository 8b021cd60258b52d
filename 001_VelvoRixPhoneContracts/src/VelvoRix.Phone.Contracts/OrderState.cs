namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Moderator order lifecycle as exposed to the phone. Raw string values are stable wire values, not
/// display strings. See <see href="rest-api.md"><c>PROTOCOL.md</c> §6</see>.
/// </summary>
public enum OrderState
{
    /// <summary>An earlier unpaid attempt exists; a fresh order is required (<c>POST /api/device/order</c>).</summary>
    New,

    /// <summary>Paid and ready to release — the <c>nonce</c> QR/code is available.</summary>
    Paid,

    /// <summary>The moderator has released the order.</summary>
    Closed
}
