namespace VelvoRix.Services.Orders;

/// <summary>
/// Результат терминала неизвестен. В отличие от обычной ошибки это НЕ отказ:
/// оплата могла пройти.
/// </summary>
public sealed class CardOutcomeUnknownException(string message) : ServiceException(message);
