/*
 * Dialog that asks which vehicles the service works with. It holds a ServiceVehiclesChoice, which
 * starts at CarsOnly, and on submit passes the choice's single value to the car catalog. It
 * reports that it cannot be cancelled.
 */
using VelvoRix.Services;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// С какой техникой работает сервис — выбор владельца; сохраняется в каталоге машин.
/// </summary>
public class ServiceVehiclesQuestionViewModel : EditorViewModel
{
    private readonly CarCatalogService _catalog;

    public ServiceVehiclesQuestionViewModel(CarCatalogService catalog)
    {
        _catalog = catalog;

        this.Choice = new ServiceVehiclesChoice();
    }

    public override string Title => "С какой техникой работает сервис";

    public override string SubmitCaption => "Сохранить";

    public override bool CanCancel => false;

    public ServiceVehiclesChoice Choice { get; }

    protected override Task SaveAsync() => _catalog.SetServicedAsync(Choice.Value);
}
