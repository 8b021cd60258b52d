namespace VelvoRix.PhoneLink;

/// <summary>
/// Outcome of <see cref="IPhoneDialer.DialAsync"/>. Communicates whether the
/// phone was dialed, whether no phone was paired, or whether the platform
/// refused to launch the Phone app.
/// </summary>
/// <param name="Outcome">Final dial outcome.</param>
/// <param name="Error">Human-readable failure reason when <paramref name="Outcome"/> is not <see cref="DialOutcome.Dialed"/>.</param>
public sealed record DialResult(DialOutcome Outcome, string? Error = null)
{
    /// <summary>Optional non-error note (e.g., queue position after dial).</summary>
    public string? Note { get; init; }
}
