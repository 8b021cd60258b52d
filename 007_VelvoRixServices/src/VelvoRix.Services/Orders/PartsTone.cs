namespace VelvoRix.Services.Orders;

/// <summary>Тон бейджа запчастей в списке нарядов (<see cref="PartsState"/>).</summary>
public enum PartsTone
{
    /// <summary>Не хватает и не заказано (или поставщик отменил).</summary>
    Waiting,
    /// <summary>Заказано, едет от поставщика.</summary>
    Coming,
    /// <summary>Поступили — осталось провести приход.</summary>
    Arrived,
}
