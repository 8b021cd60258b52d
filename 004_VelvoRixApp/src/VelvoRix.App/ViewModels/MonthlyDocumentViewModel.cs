/*
 * Picks the month for a contract's monthly summary document. The constructor offers the current
 * month and the eleven before it, each as its first day. It preselects the previous month while
 * today is on or before the 10th. SaveAsync hands the contract id and the chosen month to
 * FleetDocumentService.MakeMonthlyAsync and keeps the result in Made.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Сводные документы автопарка за месяц: один документ на все проведённые наряды договора.
/// </summary>
public partial class MonthlyDocumentViewModel : EditorViewModel
{
    private readonly FleetDocumentService _docs;
    private readonly FleetContract _contract;

    public MonthlyDocumentViewModel(FleetDocumentService docs, FleetContract contract, DateTime today)
    {
        _docs = docs;
        _contract = contract;

        // Months[0] is the current month and Months[11] is eleven months back; on 5 March,
        // Months[0] is 1 March and Months[1], selected by default, is 1 February. Index 1 always
        // exists since the list holds 12 items.
        var first = new DateTime(today.Year, today.Month, 1);
        Months = Enumerable.Range(0, 12).Select(i => first.AddMonths(-i))
            .Select(m => new MonthItem(m, RuDates.Month(m))).ToList();
        // до 10-го числа за прошлый месяц документ ещё сделают
        SelectedMonth = today.Day <= 10 ? Months[1] : Months[0];
    }

    public override string Title => "Сводные документы: " + _contract.Client?.Name;
    public override string SubmitCaption => "Сделать";
    /// <summary>Что попадёт в документы — чтобы не удивиться позициям в шаблоне.</summary>
    public string Hint => "Один документ (УПД или акт с накладной — как у организации в карточке) "
        + "на все наряды договора, проведённые в этом месяце и ещё без документов. "
        + "Номер — следующий по порядку, дата — последний день месяца.";
    public List<MonthItem> Months { get; }
    [ObservableProperty] private MonthItem? selectedMonth;

    public FleetDocument? Made { get; private set; }

    protected override async Task SaveAsync()
    {
        if (SelectedMonth is null) throw new ServiceException("Выберите месяц.");
        // The month is passed as its first day, as built in the constructor.
        Made = await _docs.MakeMonthlyAsync(_contract.Id, SelectedMonth.Month);
    }

    /// <summary>
    /// Pairs a month's first day with its display name from RuDates.Month.
    /// </summary>
    public sealed record MonthItem(DateTime Month, string Name);
}
