/*
 * Turns cash accounts into settings checkbox rows, each keeping a pending IsActive flag apart from
 * the account's stored value. Of sorts the rows and locks at most one cash account. Toggling
 * changes only the row. SaveAsync then writes just the rows whose flag differs from the stored
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Изменяемая копия кассы с её включённостью — единственное, что здесь правится из настроек.</summary>
public partial class PaymentChoice : ObservableObject
{
    /// <summary>
    /// When true, the row cannot be toggled and shows Tip.
    /// </summary>
    private readonly bool _locked;

    public PaymentChoice(CashAccount account, bool locked)
    {
        _locked = locked;
        Account = account;
        CanSwitch = !_locked;
        // Starts equal to the stored value, so untouched rows are skipped by SaveAsync.
        _isActive = account.IsActive;
    }

    public CashAccount Account { get; }

    public string Name => Account.Name;

    [ObservableProperty]
    private bool _isActive;

    public bool CanSwitch { get; }

    public string? Tip => _locked ? "Наличные нужны для приёма и сдачи смены — эта касса остаётся." : null;

    /// <summary>Все кассы, по одной на строку флажка; первая включённая касса смен закреплена.</summary>
    public static System.Collections.ObjectModel.ObservableCollection<PaymentChoice> Of(IEnumerable<CashAccount> accounts)
    {
        // Rows are ordered by type, then by name case-insensitively in the current culture.
        var all = accounts.OrderBy(a => a.Type).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The active Cash account with the lowest Id is locked; if none exists, no row is locked.
        var shiftCash = all.Where(a => a != null && a.Type == CashAccountType.Cash && a.IsActive).OrderBy(a => a.Id).FirstOrDefault();

        return new System.Collections.ObjectModel.ObservableCollection<PaymentChoice>(
            all.Select(a => new PaymentChoice(a, a == shiftCash)));
    }

    /// <summary>Включённость только кассам, где она изменилась — переключаем по одной.</summary>
    public static async System.Threading.Tasks.Task SaveAsync(IEnumerable<PaymentChoice> choices, NamedReferenceService<CashAccount> accounts)
    {
        // Saves run one at a time; if one throws, the remaining rows are not saved.
        foreach (var choice in choices.Where(c => c.IsActive != c.Account.IsActive))
        {
            // Id and Name are passed unchanged; only IsActive is set through the callback.
            await accounts.SaveAsync(choice.Account.Id, choice.Account.Name, a => a.IsActive = choice.IsActive);
        }
    }
}
