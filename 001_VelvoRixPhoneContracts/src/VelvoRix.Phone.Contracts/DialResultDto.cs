/*
 * Dial outcome with success flag and nullable error; the optional Note can be set only in object
 * initializers or with-expressions.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record DialResultDto(string Id, bool Ok, string? Error)
{
    public string? Note { get; init; }
}
