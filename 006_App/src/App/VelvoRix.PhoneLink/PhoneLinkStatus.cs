namespace VelvoRix.PhoneLink;

/// <summary>Snapshot of the phone-link state for the Settings UI.</summary>
/// <param name="Paired">True when a token + fingerprint pin exist.</param>
/// <param name="DeviceName">Display name reported at pair time.</param>
/// <param name="Connected">True when a phone is currently dialing (last write &lt; 5 min).</param>
/// <param name="LastSeen">Timestamp of the most recent successful request, if any.</param>
public sealed record PhoneLinkStatus(
    bool Paired,
    string? DeviceName,
    bool Connected,
    DateTime? LastSeen)
{
    /// <summary>Empty status — used when nothing has been paired yet.</summary>
    public static readonly PhoneLinkStatus None = new(false, null, false, null);
}
