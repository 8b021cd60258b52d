namespace VelvoRix.App.Infrastructure;

/// <summary>Номер последнего запроса: ответ на ранний запрос не перетирает то, что показал поздний.</summary>
public sealed class Latest
{
    private int _number;

    /// <summary>Начинает новый запрос и возвращает его номер.</summary>
    public int Next() => Interlocked.Increment(ref _number);

    /// <summary>Этот запрос всё ещё последний.</summary>
    public bool Is(int number) => Volatile.Read(ref _number) == number;
}
