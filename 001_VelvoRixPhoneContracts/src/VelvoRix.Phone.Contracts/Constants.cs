namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Stable error codes the server returns (with <c>ok:false</c>, a human <c>error</c> string, and
/// often a machine <c>code</c>). These three are load-bearing for client decisions.
/// See <see href="rest-api.md"><c>PROTOCOL.md</c> §10</see>.
/// </summary>
public static class ErrorCodes
{
    /// <summary>Token missing or revoked. Client must sign in again (clear token) and stop retrying.</summary>
    public const string SignedOut = "signed-out";

    /// <summary>No car bound to this account. Client shows "ещё не привязан" and stays signed-in.</summary>
    public const string NotPaired = "not-paired";

    /// <summary>Application-level denial (e.g. order not in a releasable state).</summary>
    public const string Forbidden = "forbidden";

    /// <summary>The referenced order / etc. does not exist.</summary>
    public const string NotFound = "not-found";

    /// <summary>A syntactically invalid request.</summary>
    public const string BadRequest = "bad-request";

    /// <summary>
    /// <c>POST /api/device/reset</c> was called on a device whose account has a bound car but
    /// Yandex SSO is not linked — the lockout guard (PROTOCOL.md §10.4).
    /// </summary>
    public const string Refused = "refused";

    /// <summary>
    /// A Yandex link is already held by a different account, or this account already holds a
    /// different Yandex identity (1:1 — see <see href="rest-api.md">PROTOCOL.md §4.3</see>).
    /// </summary>
    public const string Changed = "changed";

    /// <summary>
    /// This string must match the server's machine code exactly, because clients compare against
    /// the wire value; renaming the constant is harmless, but changing the string breaks that
    /// matching.
    /// </summary>
    public const string Duplicate = "duplicate";

    /// <summary>
    /// This follows the same rule as the other codes: it is a stable wire value in the lowercase
    /// hyphenated form used throughout this list, not a display string.
    /// </summary>
    public const string CarElsewhere = "car-elsewhere";
}
