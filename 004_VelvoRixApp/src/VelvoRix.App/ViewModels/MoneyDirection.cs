namespace VelvoRix.App.ViewModels;

/// <summary>Направление движения в денежном журнале: приход, расход или перемещение между кассами.</summary>
public enum MoneyDirection
{
    /// <summary>
    /// Members get the values 0, 1 and 2 in order, so reordering changes them.
    /// </summary>
    In,
    Out,
    Transfer,
}
