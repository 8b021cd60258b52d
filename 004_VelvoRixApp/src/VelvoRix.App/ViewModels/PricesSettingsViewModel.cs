/*
 * Gathers the norm-hours editor, the payment account choices and the markup editor into one screen
 * that loads and saves them together. LoadAsync refreshes each part in turn. Save writes the
 * payment choices first and then applies the norm hours. It then reloads everything, so the screen
 * shows what was stored, and reports the result in Status, or a ServiceException message in Error.
 */
using System.Collections.ObjectModel;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Прайс — что сколько стоит и что сколько полагается.
/// </summary>
public partial class PricesSettingsViewModel : ObservableObject, ILoadable
{
    private readonly NamedReferenceService<CashAccount> _accounts;

    public PricesSettingsViewModel(NormHoursSettingsViewModel normHours, NamedReferenceService<CashAccount> accounts, MarkupViewModel markup)
    {
        _accounts = accounts;

        NormHours = normHours;
        Markup = markup;
        this.Payments = [];
    }

    public NormHoursSettingsViewModel NormHours { get; }

    public MarkupViewModel Markup { get; }

    [ObservableProperty] public partial ObservableCollection<PaymentChoice> Payments { get; set; }

    /// <summary>Почему не сохранилось.</summary>
    [ObservableProperty] public partial string Error { get; set; }

    [ObservableProperty] public partial string Status { get; set; }

    public async Task LoadAsync()
    {
        await NormHours.LoadAsync();

        // Payments is replaced by a new collection built from the current account list, not edited
        // in place, so the generated property change tells bindings to rebind.
        Payments = PaymentChoice.Of(await _accounts.ListAsync());

        await Markup.LoadAsync();

        // Clearing Error last means a successful reload also removes a message left over from an
        // earlier failed save.
        Error = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        Status = null;
        Error = null;

        try
        {
            // Payments are saved before the norm hours are applied; if this throws
            // ServiceException, ApplyAsync and the reload are skipped. Other exception types are
            // not caught here.
            await PaymentChoice.SaveAsync(Payments, _accounts);

            var works = await NormHours.ApplyAsync();

            await LoadAsync();

            // The ApplyAsync result picks the message: null keeps the old work calculation, a
            // non-empty string is shown as is, and an empty string gives the plain saved message.
            Status = works == null ? "Сохранено, кроме расчёта работ — он остался прежним."
                   : works.Length > 0  ? works
                        : "Сохранено.";
        }
        catch (ServiceException ex)
        {
            Error = ex.Message;
        }
    }
}
