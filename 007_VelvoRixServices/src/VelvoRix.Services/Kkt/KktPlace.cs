namespace VelvoRix.Services.Kkt;

/// <summary>
/// An empty User sends no Authorization header. A null Terminal means no terminal is set for this
/// place.
/// </summary>
public sealed record KktPlace(string Pc, string Url, string User, string Password,
    int Device, int? Terminal, string Title);

public sealed record KktSettings(IReadOnlyList<KktPlace> Places, bool SendToClient, bool Marking)
{
    // По умолчанию — ни одной кассы, без отправки чека клиенту и без маркировки.
    public static readonly KktSettings Default = new([], SendToClient: false, Marking: false);
}
