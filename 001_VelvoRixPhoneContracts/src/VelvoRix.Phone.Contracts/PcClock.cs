/*
 * Reports how much later a message arrived than the least-delayed arrival seen so far. The first
 * call only sets that baseline and returns null.
 */
namespace VelvoRix.Phone.Contracts;

public sealed class PcClock
{
    public static readonly TimeSpan DialFreshFor = TimeSpan.FromSeconds(15);

    private TimeSpan? _difference;

    public TimeSpan? Late(DateTime sentAt, DateTime arrivedAt)
    {
        var difference = sentAt - arrivedAt;
        // With stored -2s and new -5s, late is 3s and the stored value stays -2s.
        var late = _difference is { } previous ? previous - difference : (TimeSpan?)null;

        if (_difference is not { } smallest || difference > smallest)
            _difference = difference;

        return late;
    }
}
