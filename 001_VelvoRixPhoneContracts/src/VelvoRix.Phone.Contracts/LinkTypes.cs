namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Utterance <c>link.type</c> values — the operator-critical subset the car/phone rely on. Unknown
/// types compatibility-fall-back to recognized events, so this list can grow without a breaking change
/// (PROTOCOL.md §11.1). The car-side link is
/// <see cref="Session"/>; the authenticated dial target is <see cref="Dial"/>.
/// </summary>
/// <seealso href="rest-api.md"><c>PROTOCOL.md</c> §11.1</seealso>
public static class LinkTypes
{
    /// <summary>Car-side app link: pairs the car and starts a one-shot extension session.</summary>
    public const string Session = "session";

    /// <summary>Car-to-phone dial launch request carrying a one-shot <c>dialId</c>.</summary>
    public const string Dial = "dial";

    /// <summary>Ack for <see cref="Dial"/> — dialer launch result recorded on the request.</summary>
    public const string DialResult = "dial-result";

    /// <summary>Inbound presence ping (a phone came online).</summary>
    public const string Ping = "ping";

    /// <summary>Outbound presence acknowledgement (closes the last-seen window).</summary>
    public const string Pong = "pong";

    /// <summary>Token revoked by a later sign-in.</summary>
    public const string Revoked = "revoked";

    /// <summary>Call-state transition (ringing → active → ended) to the car.</summary>
    public const string Call = "call";

    /// <summary>Ack for a call-state transition.</summary>
    public const string CallAck = "call-ack";

    /// <summary>Log-record upload.</summary>
    public const string Log = "log";

    /// <summary>Ack for a log-record upload.</summary>
    public const string LogAck = "log-ack";

    /// <summary>Car asks the phone to render a QR code (below the call banner).</summary>
    public const string ShowQr = "show-qr";

    /// <summary>Caller-ID notification (+7…) for the car's call banner.</summary>
    public const string Caller = "caller";
}
