namespace VelvoRix.App.ViewModels;

/// <summary>Версия формата выгрузки в 1С: <see cref="Version"/> хранится, <see cref="Caption"/> показывается.</summary>
public sealed record FormatChoice(string Version, string Caption)
{
    public override string ToString() => Caption;
}
