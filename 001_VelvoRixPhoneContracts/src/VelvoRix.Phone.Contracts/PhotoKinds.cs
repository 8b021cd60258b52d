namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Photo <c>kind</c> values accepted by <c>POST /api/device/photo</c>. The phone submits
/// <c>kind=damage</c> (possibly several photos per single order); <c>kind=dashboard</c> is
/// reserved for the dashboard camera input device (PROTOCOL.md §6.2). Both are valid
/// wire values — the server accepts both without restriction at the per-request level.
/// </summary>
/// <remarks>
/// Backward-compatibility: <c>POST /api/scan</c> (the in-car passenger HUD, PROTOCOL.md §9)
/// does not carry a <c>kind</c> and stores the photo as <c>dashboard</c> for backwards
/// compatibility with older apks — the QR-scan flow uploaded with no <c>kind</c> submitted
/// dashboard photos and these rows must still render in the same <c>dashboard_photos</c>
/// panel as <c>POST /api/device/photo kind=dashboard</c>. Use <see cref="Dashboard"/> /
/// <see cref="Damage"/> to make the call sites self-documenting.
/// </remarks>
public static class PhotoKinds
{
    /// <summary>Dashboard camera input device (passenger HUD or phone-host Camera2 source).</summary>
    public const string Dashboard = "dashboard";

    /// <summary>Damage report intake, submitted by the phone's "add damage" screen.</summary>
    public const string Damage = "damage";
}
