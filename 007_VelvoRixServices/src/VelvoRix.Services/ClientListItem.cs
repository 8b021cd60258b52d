using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Один ряд списка клиентов: сам клиент + его машины + (опционально)
/// ID и название машины, по которой выполнен поиск.
/// </summary>
public sealed record ClientListItem(Client Client, string Cars)
{
    /// <summary>ID машины, по которой клиент найден (если поиск шёл по машине). Иначе — null.</summary>
    public int? FoundCarId { get; init; }

    /// <summary>Полное название машины, по которой клиент найден (если поиск шёл по машине).</summary>
    public string? CarName { get; init; }

    /// <summary>Госномер найденной машины (если поиск шёл по машине).</summary>
    public string? CarPlate { get; init; }

    /// <summary>Сколько ЕЩЁ машин есть у клиента кроме показанной (для индикатора "+N").</summary>
    public int MoreCars { get; init; }

    /// <summary>"+N" если у клиента есть ещё машины — иначе null.</summary>
    public string? MoreCarsText => MoreCars > 0 ? $"+{MoreCars}" : null;
}
