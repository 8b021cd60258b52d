/*
 * Lists positions and holds one global flag, AllowOverpay, which is read from MoneyService on
 * every load and written back as soon as the user changes it. The _loadingOverpay guard tells code
 * assignments apart from user changes, so loading or reverting the flag never starts a save. The
 * position editor receives the current ByHours norm-hours setting.
 */
namespace VelvoRix.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Data.Entities;
using VelvoRix.Services;

/// <summary>
/// Должности. Переключатель «можно превысить ЗП» — общее правило выплат; сохраняется сразу,
/// не ждёт кнопки «Сохранить». Если сервис отказал, переключатель возвращается назад и показывается причина.
/// </summary>
public partial class PositionsViewModel : ListViewModel<Position>
{
    private readonly PositionService _positions;
    private readonly NormHoursService _normHours;
    private readonly MoneyService _money;
    private bool _loadingOverpay;

    public PositionsViewModel(PositionService positions, NormHoursService normHours, MoneyService money)
    {
        _positions = positions;
        _normHours = normHours;
        _money = money;
        // Assigns the backing field rather than the property, so the change handler does not run
        // and nothing is saved during construction.
        allowOverpay = true;
    }

    [ObservableProperty] private bool allowOverpay;
    [ObservableProperty] private string? overpayError;

    protected override async Task<List<Position>> LoadItemsAsync()
    {
        _loadingOverpay = true;
        AllowOverpay = await _money.SalaryOverpayAllowedAsync();
        _loadingOverpay = false;
        return await _positions.ListAsync();
    }

    private async Task SaveOverpayAsync(bool value)
    {
        try
        {
            await _money.SetSalaryOverpayAllowedAsync(value);
            OverpayError = null;
        }
        catch (ServiceException e)
        {
            OverpayError = e.Message;
            // If the user switches the flag off and the service throws, the flag goes back to true
            // with the guard on, so the revert does not start another save, and OverpayError holds
            // the message.
            _loadingOverpay = true;
            AllowOverpay = !value;
            _loadingOverpay = false;
        }
    }

    partial void OnAllowOverpayChanged(bool value)
    {
        if (!_loadingOverpay)
            _ = SaveOverpayAsync(value);
    }

    protected override bool Matches(Position p, string s) => Has(p.Name, s);

    protected override async Task<EditorViewModel> CreateEditorAsync(Position item) =>
        new PositionEditorViewModel(_positions, item, (await _normHours.GetAsync()).ByHours);

    protected override Task DeleteItemAsync(Position item) => _positions.DeleteAsync(item.Id);
    protected override string DeleteQuestion(Position item) => $"Удалить должность «{item.Name}»?";
}
