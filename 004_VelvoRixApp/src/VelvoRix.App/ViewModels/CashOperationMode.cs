namespace VelvoRix.App.ViewModels;

/// <summary>Что делает окно операции по кассе: внесение, расход сервиса, вывод или перемещение.</summary>
public enum CashOperationMode
{
    Deposit,
    Expense,
    Withdrawal,
    Transfer,
}
