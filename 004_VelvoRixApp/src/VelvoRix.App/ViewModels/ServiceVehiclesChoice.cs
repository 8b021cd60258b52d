/*
 * Turns three flags, one per option, into a single ServiceVehicles value and back. The getter
 * gives HeavyOnly priority, then CarsAndHeavy, and otherwise CarsOnly, so Cars itself is never
 * read. The setter makes exactly one flag true, and Cars starts true, which gives CarsOnly by
 * default.
 */
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Выбор, какую технику обслуживает сервис: по флажку на каждый вариант.
/// </summary>
public partial class ServiceVehiclesChoice : ObservableObject
{
    [ObservableProperty] public partial bool Cars { get; set; } = true;

    [ObservableProperty] public partial bool CarsAndHeavy { get; set; }

    [ObservableProperty] public partial bool HeavyOnly { get; set; }

    public ServiceVehicles Value
    {
        get => HeavyOnly ? ServiceVehicles.HeavyOnly
             : CarsAndHeavy ? ServiceVehicles.CarsAndHeavy
                            : ServiceVehicles.CarsOnly;
        set
        {
            Cars = value == ServiceVehicles.CarsOnly;
            CarsAndHeavy = value == ServiceVehicles.CarsAndHeavy;
            HeavyOnly = value == ServiceVehicles.HeavyOnly;
        }
    }
}
