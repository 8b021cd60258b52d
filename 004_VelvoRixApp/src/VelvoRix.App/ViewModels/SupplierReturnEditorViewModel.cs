using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Возврат поставщику по отдельным партиям: партии подгружаются при выборе поставщика.
/// Сумма к зачёту считается по строкам, а затем в том же окне выбирают, как вернулись
/// деньги: наличные в кассу или на счёт поставщика
/// </summary>
public partial class SupplierReturnEditorViewModel : EditorViewModel
{
    private readonly SupplierReturnService returns;
    private readonly List<CashAccount> cashDesks;

    private readonly Latest _rows = new();
    private int? _rowsOf;

    public SupplierReturnEditorViewModel(SupplierReturnService returns,
        List<Supplier> suppliers, List<Employee> employees, List<CashAccount> cashDesks)
    {
        this.returns = returns;
        this.cashDesks = cashDesks;
        Suppliers = suppliers;
        Employees = employees;
        Date = DateTime.Today;
    }

    public override string Title => "Возврат поставщику";
    public override double DialogWidth => 920;

    public IReadOnlyList<Supplier> Suppliers { get; }
    public IReadOnlyList<Employee> Employees { get; }

    [ObservableProperty] private Supplier? selectedSupplier;

    /// <summary>
    /// Кто оформляет возврат
    /// </summary>
    [ObservableProperty] private Employee? selectedEmployee;

    [ObservableProperty] private DateTime? date;
    [ObservableProperty] private string? comment;

    /// <summary>
    /// Что можно вернуть у этого поставщика + сколько хотят вернуть.
    /// Перезагружается при смене поставщика
    /// </summary>
    [ObservableProperty] private List<ReturnRow> rows = [];

    partial void OnSelectedSupplierChanged(Supplier? value) => LoadRows(value);

    private async void LoadRows(Supplier? supplier)
    {
        // Each load takes a new number, and clearing _rowsOf blocks saving until this load
        // finishes.
        var number = _rows.Next();
        _rowsOf = null;

        var loaded = supplier is null
            ? []
            : (await returns.AvailableAsync(supplier.Id)).Select(b => new ReturnRow(b)).ToList();

        // A newer supplier change started meanwhile, so this result belongs to a stale supplier
        // and is dropped.
        if (!_rows.Is(number)) return;
        Rows = loaded;
        _rowsOf = supplier?.Id;
    }

    /// <summary>
    /// Сохранение в два шага: сначала — как вернули деньги (наличные в кассу или
    /// на счёт поставщика), и лишь после этого проводится сам возврат. Отмена на первом
    /// шаге ничего не трогает
    /// </summary>
    protected override async Task SaveAsync()
    {
        // This stops saving rows still loaded for the previous supplier. With no supplier
        // selected, Validate handles it instead.
        if (SelectedSupplier is not null && _rowsOf != SelectedSupplier.Id)
            throw new ServiceException("Список партий ещё не обновился под выбранного поставщика — подождите секунду и сохраните снова.");

        // OfType drops rows whose ToData gives null, so only rows being returned become lines.
        var lines = Rows.Select(r => r.ToData()).OfType<ReturnLineData>().ToList();
        SupplierReturnService.Validate(SelectedSupplier?.Id, SelectedEmployee?.Id, lines);

        // ToDictionary throws if two rows share a BatchId. Every line comes from Rows, so the
        // lookup below always finds its price.
        var prices = Rows.ToDictionary(r => r.Batch.BatchId, r => r.Batch.Price);
        var amount = lines.Sum(l => Qty.Sum(l.Quantity, prices[l.BatchId]));

        var asking = new SupplierRefundViewModel(SelectedSupplier!.Name, amount, cashDesks);
        // Closing the dialog or leaving no result cancels the save before anything is written.
        if (!EditDialog.Open(asking) || asking.Result is null)
            throw new OperationCanceledException();

        // A missing date falls back to today, and the time part is always cut off.
        await returns.CreateAsync(SelectedSupplier!.Id, (Date ?? DateTime.Today).Date, Comment,
            lines, SelectedEmployee!.Id, asking.Result);
    }
}

/// <summary>
/// Как поставщик вернул деньги за возвращённый товар: наличные — в кассу вместе с
/// самим возвратом, на счёт поставщика — кассы не меняются
/// </summary>
public partial class SupplierRefundViewModel : EditorViewModel
{
    private readonly string supplier;
    private readonly long total;

    public SupplierRefundViewModel(string supplier, long total, List<CashAccount> cashDesks)
    {
        this.supplier = supplier;
        this.total = total;
        CashDesks = cashDesks;
        SelectedDesk = cashDesks.FirstOrDefault();
        // The cash amount starts at the full total and can be edited.
        AmountText = Money.ToInput(total);
    }

    public override string Title => "Как поставщик вернул деньги?";
    public override string SubmitCaption => "Оформить возврат";

    public string Summary => supplier + " — товара на " + Money.FormatRub(total);

    public List<CashAccount> CashDesks { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Hint))] private bool inCash;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Hint))] private bool onAccount;
    [ObservableProperty] private CashAccount? selectedDesk;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Hint))] private string? amountText;

    /// <summary>
    /// When both flags are true, the cash branch wins, just as it does in SaveAsync.
    /// </summary>
    public string? Hint => (InCash, OnAccount) switch
    {
        (false, false) => "Выберите, как вернули деньги.",
        (false, true) => "Кассы не меняются. Деньги на счету у поставщика попадут в журнал «Деньги» и в отчёты.",
        _ => Money.TryParse(AmountText, out var a) && a > 0
            ? $"В кассу придёт {Money.FormatRub(a)}. Если возврат отменить — сумма уйдёт из кассы обратно."
            : "Укажите, сколько получили наличными.",
    };

    /// <summary>
    /// This stays null until SaveAsync succeeds. Callers read it only after the dialog is
    /// confirmed.
    /// </summary>
    public SupplierRefundData Result { get; private set; } = null!;

    protected override Task SaveAsync()
    {
        // InCash is checked first, so it takes precedence over OnAccount.
        Result = InCash
            ? new SupplierRefundData(SupplierRefundMethod.Cash,
                (SelectedDesk ?? throw new ServiceException("Выберите кассу, в которую положили наличные.")).Id,
                Money.Parse(AmountText, "Получили наличными"))
            : OnAccount
                ? SupplierRefundData.OnAccount
                : throw new ServiceException("Выберите: вернули наличными в кассу или деньги остались на счету у поставщика.");
        return Task.CompletedTask;
    }
}
