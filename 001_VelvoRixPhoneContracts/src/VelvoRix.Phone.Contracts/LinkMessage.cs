/*
 * Envelope record whose required Type sits beside optional payloads, and any payload left unset
 * stays null.
 */
namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Init-only properties let a sender fill just the payloads it needs with an object initializer.
/// </summary>
public sealed record LinkMessage(string Type)
{
    public SessionDto? Session { get; init; }
    public DialDto? Dial { get; init; }
    public ShowQrDto? Qr { get; init; }
    public DialResultDto? Result { get; init; }
    public AppVersionDto? App { get; init; }
    public CallDto? Call { get; init; }
    public CallerCardDto? Caller { get; init; }
    public string? Ack { get; init; }
    public List<string>? Lines { get; init; }
    public DateTime? SentAt { get; init; }
}
