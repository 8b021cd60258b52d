/*
 * Loads the organization's requisites and the serviced-vehicle choice into two editors and writes
 * them back through the services. Save builds the entity from the editor and, when a license key
 * carries an INN the new requisites no longer match, asks before going on. It then saves the
 * organization and the vehicles, refreshes the license and reloads the editor. Errors go to Error
 * and success goes to Status.
 */
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Реквизиты своей организации, разбитые по типу плательщика, и сервисные транспортные средства.</summary>
public partial class RequisitesSettingsViewModel(OrganizationService organizations, LicenseService license, CarCatalogService catalog) : ObservableObject, ILoadable
{
    /// <summary>Все три вкладки — реквизиты Организации, ИП и Физического лица.</summary>
    public RequisitesEditorViewModel Editor { get; } = new();

    /// <summary>Какие транспортные средства обслуживает сервис.</summary>
    public ServiceVehiclesChoice Vehicles { get; } = new();

    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }

    private readonly OrganizationService organizations = organizations;
    private readonly LicenseService license = license;
    private readonly CarCatalogService catalog = catalog;

    public async Task LoadAsync()
    {
        Editor.Load(await organizations.GetAsync());
        // A null result from the catalog falls back to the default value of its type.
        Vehicles.Value = (await catalog.ServicedAsync()).GetValueOrDefault();
    }

    [RelayCommand]
    private async Task Save()
    {
        // Only Status is cleared up front, so a previous Error stays visible until a save
        // succeeds.
        Status = null;
        try
        {
            var organization = Editor.ToEntity();
            // The check is skipped when there is no license, no key or no INN on the key.
            var licensed = license.Current?.Key?.Inn;
            // The prompt shows for a private payer or a trimmed INN that differs from the key:
            // with key "7701", an entry of " 7701 " passes silently and "7702" asks first.
            if (licensed is not null && (organization.IsPrivate || organization.Inn.Trim() != licensed) &&
                !Dialogs.Confirm($"Ключ программы выдан на ИНН {licensed}. С другими реквизитами он перестанет действовать — программа будет только показывать и печатать, пока не придёт новый ключ.\n\nСохранить реквизиты?"))
                return;

            await organizations.SaveAsync(organization);
            await catalog.SetServicedAsync(Vehicles.Value);
            // The refresh comes after both saves, so it runs against the stored requisites.
            await license.RefreshAsync();
            // The editor reloads from storage, not from its own input, so it shows what was
            // actually saved.
            Editor.Load(await organizations.GetAsync());
            Error = null;
            Status = "Сохранено.";
        }
        catch (ServiceException ex) { Error = ex.Message; }
    }
}
