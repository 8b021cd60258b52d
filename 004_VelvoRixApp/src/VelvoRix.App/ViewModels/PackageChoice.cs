/*
 * Wraps a license package with its price for a purchase list and marks the packages already owned.
 */
using VelvoRix.Licensing;

using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Компонент лицензии с ценой: купленный отметить нельзя.</summary>
public partial class PackageChoice : ObservableObject
{
    private readonly IReadOnlyList<string> _had;

    public PackageChoice(LicensePackage package, int price, IReadOnlyList<string> had)
    {
        _had = had;
        Package = package;
        Price = price;
        // Bought and the initial IsChecked both come from the owned list. An owned package
        // therefore starts checked, CanChoose is false, and Name shows the owned note instead of
        // the price.
        Bought = package.IsIn(_had);
        _isChecked = package.IsIn(_had);
    }

    public LicensePackage Package { get; }

    public int Price { get; }

    public bool Bought { get; }

    public bool CanChoose => !Bought;

    public string Name => Bought
        ? Package.Name + " — уже куплен"
        : Package.Name + " — " + LicensePrices.Rubles(Price);

    [ObservableProperty]
    private bool _isChecked;
}
