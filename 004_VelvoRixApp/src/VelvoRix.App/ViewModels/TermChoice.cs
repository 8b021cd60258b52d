/*
 * Pairs a license term with its shown name and an observable checked flag, for a list to choose
 * from.
 */
using VelvoRix.Licensing;

using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Срок лицензии к выбору — с ценой.</summary>
public partial class TermChoice(KeyTerm term, string name) : ObservableObject
{
    public KeyTerm Term { get; } = term;

    public string Name { get; } = name;

    [ObservableProperty]
    private bool _isChecked;
}
