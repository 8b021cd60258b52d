using VelvoRix.Services.Sip;

namespace VelvoRix.PhoneLink;

/// <summary>
/// The outcome of one outgoing-call attempt.
/// </summary>
public enum DialOutcome
{
    /// <summary>The phone confirmed it dialled.</summary>
    Dialing,
    /// <summary>No phone is connected.</summary>
    NoPhone,
    /// <summary>The phone is offline.</summary>
    NotConnected,
    /// <summary>The phone reported the dial failed.</summary>
    Failed,
    /// <summary>The dial went through but was never answered.</summary>
    NoAnswer,
    /// <summary>The number was sent to the phone to <b>show</b> instead of dialling it.</summary>
    Shown
}
