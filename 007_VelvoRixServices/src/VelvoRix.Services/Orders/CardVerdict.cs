namespace VelvoRix.Services.Orders;

/// <summary>Исход операции по карте со слов кассира, когда терминал его не сообщил.</summary>
public enum CardVerdict
{
    /// <summary>Деньги прошли.</summary>
    Approved,
    /// <summary>Деньги не прошли.</summary>
    Declined,
}
