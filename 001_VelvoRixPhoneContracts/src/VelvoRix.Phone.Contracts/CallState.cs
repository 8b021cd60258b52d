namespace VelvoRix.Phone.Contracts;

/// <summary>
/// The lifecycle state of a call reported to the car as
/// <see href="ws-protocol.md"><c>caller</c></see> lines — the banner renders
/// <c>Ringing</c> as "Входящий вызов", <c>Talking</c> as "На линии", and dismisses on
/// <c>Ended</c>. Wire values are the lowercase state names (<c>ringing</c> / <c>talking</c> /
/// <c>ended</c>). Phone-side only: the server passes caller-ID numbers through opaquely and
/// never decides call-state semantics (PROTOCOL.md §2.3).
/// </summary>
public enum CallState
{
    /// <summary>"Входящий вызов" — the car banner shows Hang up.</summary>
    Ringing,

    /// <summary>"На линии" — the call is connected (Bluetooth audio takes over in the car).</summary>
    Talking,

    /// <summary>The call is over — any number field is empty; the car dismisses the banner.</summary>
    Ended
}
