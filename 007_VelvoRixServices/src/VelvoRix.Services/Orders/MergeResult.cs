namespace VelvoRix.Services.Orders;

/// <summary>
/// Вопрос о столкновении — что произошло и как выглядят обе версии
/// для показа человеку в диалоге.
/// </summary>
public sealed record MergeQuestion(string What, string Mine, string Theirs);

/// <summary>
/// Итог слияния — склеенный заказ, какие места взяты из другой
/// версии и сколько вопросов задали человеку.
/// </summary>
public sealed record MergeResult(WorkOrderData Order, IReadOnlyList<string> TakenFromThere, int Asked);

/// <summary>
/// Имена, которые диалог о слиянии произносит вслух — клиент,
/// машина, товар, сотрудник. Без настоящих имен годятся номера.
/// </summary>
public sealed record MergeNames(
    Func<int, string> Client,
    Func<int?, string> Car,
    Func<int, string> Product,
    Func<int, string> Employee)
{
    /// <summary>Имена по умолчанию — по номерам.</summary>
    public static readonly MergeNames Plain = new(
        id => $"клиент № {id}",
        id => id is null ? "без машины" : $"машина № {id}",
        id => $"товар № {id}",
        id => $"сотрудник № {id}");
}
