/*
 * Collects the period for a reconciliation act; SaveAsync only validates it, and the dates are
 * read back through FromDate and ToDate.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Период для акта сверки: по умолчанию — с начала года (если договор моложе — с его даты).</summary>
public partial class ReconciliationViewModel : EditorViewModel
{
    private readonly FleetContract _contract;

    public ReconciliationViewModel(FleetContract contract, DateTime today,
        DateTime? from = null, DateTime? to = null)
    {
        _contract = contract;
        var start = new DateTime(today.Year, 1, 1);
        // Explicit dates take precedence; otherwise a contract dated 15 March this year starts on
        // 15 March, and one from last year starts on 1 January.
        From = from ?? (contract.Date > start ? contract.Date : start);
        To = to ?? today;
    }

    public override string Title => "Акт сверки: " + _contract.Client?.Name;
    public override string SubmitCaption => "Сформировать";

    [ObservableProperty] private DateTime? from;
    [ObservableProperty] private DateTime? to;

    /// <summary>
    /// Fall back to today if a field was cleared; after SaveAsync succeeds both fields are set.
    /// </summary>
    public DateTime FromDate => From ?? DateTime.Today;
    public DateTime ToDate => To ?? DateTime.Today;

    protected override Task SaveAsync()
    {
        if (From is null || To is null) throw new ServiceException("Укажите период.");
        // An equal start and end, a single day, passes.
        if (To < From) throw new ServiceException("Конец периода раньше начала.");
        return Task.CompletedTask;
    }
}
