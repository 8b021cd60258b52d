namespace VelvoRix.App.ViewModels;

/// <summary>Шаг первого запуска: название, выполнен ли, текущий ли.</summary>
public sealed record SetupStepItem(int Number, string Title, bool IsDone, bool IsCurrent)
{
    public override string ToString() => Title;
}
