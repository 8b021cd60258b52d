/*
 * Lists supplier returns within a date range with a summary of the ones not canceled, and lets the
 * user create a new return or cancel the selected one. LoadAsync is the shared refresh path: the
 * Refresh command, a saved new return and a completed cancel all end by calling it. Creating a
 * return first gathers suppliers, active employees and cash accounts for the editor dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using VelvoRix.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public partial class SupplierReturnsViewModel : ObservableObject, ILoadable
{
    private readonly SupplierReturnService _returns;
    private readonly SupplierService _suppliers;
    private readonly EmployeeService _employees;
    private readonly PaymentService _payments;

    public SupplierReturnsViewModel(SupplierReturnService returns, SupplierService suppliers, EmployeeService employees, PaymentService payments)
    {
        _returns = returns;
        _suppliers = suppliers;
        _employees = employees;
        _payments = payments;
        // The default window runs from 30 days back up to today.
        From = DateTime.Today.AddDays(-30);
        To = DateTime.Today;
        Items = [];
    }

    [ObservableProperty] public partial DateTime? From { get; set; }
    [ObservableProperty] public partial DateTime? To { get; set; }
    [ObservableProperty] public partial List<DocumentListItem> Items { get; set; }
    [ObservableProperty] public partial DocumentListItem? Selected { get; set; }
    [ObservableProperty] public partial string? Summary { get; set; }

    public async Task LoadAsync()
    {
        var previous = Items;
        // The end is widened to the last tick of the To day. With To on the 10th, every return up
        // to 23:59:59.9999999 that day is included. Empty bounds use the same defaults as the
        // constructor.
        var current = await _returns.ListAsync((From ?? DateTime.Today.AddDays(-30)).Date, (To ?? DateTime.Today).Date.AddDays(1).AddTicks(-1));
        Items = Rows.Keep(previous, current);
        // Canceled returns stay in the list but are left out of the count and total.
        var active = Items.Where(i => !i.IsCanceled).ToList();
        Summary = StockSummary.Of(active.Count, "возврат", "возврата", "возвратов", active.Sum(i => i.Total), "");
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task New()
    {
        var suppliers = await _suppliers.ListAsync();
        var people = (await _employees.GetAllAsync()).Where(e => e.IsActive).ToList();
        // Only accounts of type Cash are offered to the editor.
        var accounts = (await _payments.CashAccountsAsync()).Where(c => c.Type == CashAccountType.Cash).ToList();
        // The list reloads only when EditDialog.Open returns true.
        if (EditDialog.Open(new SupplierReturnEditorViewModel(_returns, suppliers, people, accounts))) await LoadAsync();
    }

    [RelayCommand]
    private async Task Cancel()
    {
        if (Selected == null) { Dialogs.Warning("Выберите возврат в списке."); return; }
        if (!Dialogs.Confirm($"Отменить «{Selected.Title}»? Товар вернётся на склад в те же партии.")) return;
        await _returns.CancelAsync(Selected.Id);
        await LoadAsync();
    }
}
