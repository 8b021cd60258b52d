namespace VelvoRix.App.Views;

/// <summary>
/// Шаг стрелок <see cref="PeriodBar"/> по графику страницы (например, по частям месяца зарплаты).
/// <c>null</c> — у периода нет своего шага, полоса шагает как обычно.
/// </summary>
public interface IPeriodSteps
{
    (DateTime From, DateTime To)? Step(DateTime from, DateTime to, int direction);
}
