/*
 * Runs the salary page for a chosen period. LoadAsync reads the month-part settings and builds the
 * three part buttons. It then settles on a period, in this order: the fields already set, the
 * period remembered in the session, or the current part. SalaryService supplies the calculation
 * and payouts, which fill the table, the summary strings and the payout list. From/To setters only
 * re-highlight buttons and never recalculate, so data changes only through LoadAsync, which
 * Refresh and the successful pay and delete commands call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Зарплата: выбор периода, расчёт, ведомость, выплаты.
/// </summary>
public partial class SalaryPageViewModel : ObservableObject, ILoadable, IPeriodSteps
{
	private readonly SalaryService _salary;
	private readonly MoneyService _money;
	private readonly OrderServices _orders;
	private readonly SalaryStatementPrintService _print;
	private readonly IClock _clock;
	private readonly SalaryPeriodsService _periodsSettings;

	/// <summary>Последний выбранный период: при новом открытии страницы показывается он.</summary>
	private static (DateTime From, DateTime To)? _remembered;

	/// <summary>
	/// Stays at the defaults until LoadAsync replaces it, so Step called before loading works with
	/// the default parts.
	/// </summary>
	private SalaryPeriods _periods = SalaryPeriods.Default;

	public SalaryPageViewModel(SalaryService salary, MoneyService money, OrderServices orders, SalaryStatementPrintService print, IClock clock, SalaryPeriodsService periods)
	{
		_salary = salary;
		_money = money;
		_orders = orders;
		_print = print;
		_clock = clock;
		_periodsSettings = periods;
	}

	[ObservableProperty]
	public partial DateTime? From { get; set; }

	[ObservableProperty]
	public partial DateTime? To { get; set; }

	[ObservableProperty]
	public partial SalaryPeriodView? View { get; set; }

	/// <summary>
	/// Lines, SelectedTerms and SelectedPayouts are computed from the selected row, so each row
	/// change must re-raise them.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Lines), nameof(SelectedTerms), nameof(SelectedPayouts))]
	public partial SalaryRow? SelectedRow { get; set; }

	/// <summary>
	/// Returns a fresh empty list when nothing is selected, so bindings never receive null.
	/// </summary>
	public List<SalaryLineView> Lines => SelectedRow?.Lines ?? new List<SalaryLineView>();

	public string? SelectedTerms => SelectedRow?.Terms.Describe();

	public List<CashOperation> SelectedPayouts
	{
		get
		{
			// Filters the full period payout list by the selected employee's id, which is why a
			// change of Payouts also re-raises this property.
			if (SelectedRow is not { } row) return new List<CashOperation>();
			return Payouts.Where(p => p.EmployeeId == row.Employee.Id).ToList();
		}
	}

	[ObservableProperty]
	public partial string? SummaryLead { get; set; }

	[ObservableProperty]
	public partial string? SummaryAccrued { get; set; }

	[ObservableProperty]
	public partial string? SummaryPaid { get; set; }

	[ObservableProperty]
	public partial string? SummaryDebt { get; set; }

	[ObservableProperty]
	public partial SalaryLineView? SelectedLine { get; set; }

	[ObservableProperty]
	public partial string? Summary { get; set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedPayouts))]
	public partial List<CashOperation> Payouts { get; set; } = new();

	[ObservableProperty]
	public partial CashOperation? SelectedPayout { get; set; }

	private DateTime Today => _clock.Now.Date;

	/// <summary>Позапрошлая, прошлая и текущая части месяца — кнопки выбора периода; части настраиваются в Настройках → «Зарплата».</summary>
	[ObservableProperty]
	public partial List<SalaryPart> Parts { get; set; } = new();

	/// <summary>Выбранная кнопка части. Запись переводит период на эту часть; уже выбранную часть не трогает.</summary>
	public SalaryPart? SelectedPart
	{
		// Finds the button whose dates equal the current From/To dates; when the period is not one
		// of the three parts it is null and no button is highlighted.
		get => Parts.FirstOrDefault(Chosen);
		set
		{
			// Ignores null and an already chosen part, so re-selecting the highlighted button does
			// not rewrite From/To.
			if (value is not null && !Chosen(value))
				Show((value.From, value.To));
		}
	}

	/// <summary>
	/// Compares only dates, and a null bound never matches, so before a period is set no part
	/// counts as chosen.
	/// </summary>
	private bool Chosen(SalaryPart part) => From?.Date == part.From && To?.Date == part.To;

	/// <summary>Прошлая и текущая часть месяца — для отдельных кнопок.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(PreviousPartCaption), nameof(PreviousPartTag), nameof(PreviousPartTip))]
	public partial (DateTime From, DateTime To) PreviousPart { get; set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentPartCaption), nameof(CurrentPartTag), nameof(CurrentPartTip))]
	public partial (DateTime From, DateTime To) CurrentPart { get; set; }

	public string PreviousPartCaption => SalaryPeriods.Caption(PreviousPart.From, PreviousPart.To, Today);
	public string CurrentPartCaption => SalaryPeriods.Caption(CurrentPart.From, CurrentPart.To, Today);
	public string PreviousPartTip => $"Прошлая часть месяца: {PreviousPart.From:dd.MM.yyyy} — {PreviousPart.To:dd.MM.yyyy}. Части — Настройки → «Зарплата».";
	public string CurrentPartTip => $"Текущая часть месяца: {CurrentPart.From:dd.MM.yyyy} — {CurrentPart.To:dd.MM.yyyy}. Части — Настройки → «Зарплата».";
	/// <summary>
	/// Returns "on" only for the matching button, as a highlight marker; any other period gives
	/// null.
	/// </summary>
	public string? PreviousPartTag => Chosen(PreviousPart) ? "on" : null;
	public string? CurrentPartTag => Chosen(CurrentPart) ? "on" : null;

	private bool Chosen((DateTime From, DateTime To) part) => From?.Date == part.From && To?.Date == part.To;

	/// <summary>Обновляет подсветку кнопок частей после смены периода.</summary>
	private void MarkParts()
	{
		// Runs on each separate From and To change, so during Show it fires twice, and in between
		// the period can match neither part.
		OnPropertyChanged(nameof(PreviousPartTag));
		OnPropertyChanged(nameof(CurrentPartTag));
		OnPropertyChanged(nameof(SelectedPart));
	}

	partial void OnFromChanged(DateTime? value) => MarkParts();

	partial void OnToChanged(DateTime? value) => MarkParts();

	/// <summary>Соседняя часть месяца для шагов периода. Пусто, если период не является частью месяца.</summary>
	public (DateTime From, DateTime To)? Step(DateTime from, DateTime to, int direction)
	{
		// Gives null unless from–to is exactly a part under the current settings, so arbitrary
		// ranges get no neighbour.
		if (!_periods.IsPart(from, to)) return null;
		return _periods.Step((from.Date, to.Date), direction);
	}

	public async Task LoadAsync()
	{
		// Settings are re-read on each load, so edits in the settings apply on the next Refresh.
		_periods = await _periodsSettings.GetAsync();
		CurrentPart = _periods.PartOf(Today);
		// Step with −1 moves one part back; a second step gives the part before that, and Parts
		// lists the three oldest first.
		PreviousPart = _periods.Step(CurrentPart, -1);
		(DateTime From, DateTime To) partBefore = _periods.Step(PreviousPart, -1);
		Parts = new[] { partBefore, PreviousPart, CurrentPart }.Select(p => new SalaryPart(p.From, p.To, SalaryPeriods.Caption(p.From, p.To, Today), $"{p.From:dd.MM.yyyy} — {p.To:dd.MM.yyyy}. Части месяца — Настройки → «Зарплата».")).ToList();
		// Parts was replaced, so the highlighted button must be recomputed against the new list.
		OnPropertyChanged(nameof(SelectedPart));

		if (From is null || To is null)
		{
			// при открытии показывается последний выбранный период; первый раз в сессии — текущая часть месяца
			(From, To) = _remembered ?? CurrentPart;
		}
		// Both bounds are non-null here because the block above fills them when either is missing.
		var from = From.Value.Date;
		var to = To.Value.Date;
		// A reversed range stops before it is remembered or calculated, so the previous table and
		// summary stay on screen.
		if (to < from) { Dialogs.Warning("Конец периода раньше начала."); return; }
		_remembered = (from, to);
		// один расчёт даёт и таблицу, и строки сводки
		var keep = SelectedRow?.Employee.Id;
		var result = await _salary.PeriodAsync(from, to);
		View = Rows.Keep(View, result);
		SelectedRow = View.Rows.FirstOrDefault(r => r.Employee.Id == keep) ?? View.Rows.FirstOrDefault();
		// Empty for a finished period. For an unfinished one it reports either that accrual has
		// not started, when AccruedTill is before From, or the day accrual has reached.
		Summary = result.IsUnfinished ? result.AccruedTill < result.From ? ". Период ещё не начался — начислять нечего" : $", начислено по {result.AccruedTill:dd.MM} (по сегодня)" : "";
		var period = SalaryPeriods.Caption(from, to, Today);
		// Lowercases the caption's first letter so it reads mid-sentence, e.g. "Abc" becomes
		// "abc"; this reads period[0] and so needs a non-empty caption.
		SummaryLead = "За " + (char.IsUpper(period[0]) ? char.ToLower(period[0]) + period[1..] : period) + " начислено ";
		SummaryAccrued = Money.FormatRubShort(result.Total);
		// Paid and debt totals are sums of the per-row PaidInPeriod and DebtAtEnd values of the
		// same calculation.
		SummaryPaid = Money.FormatRubShort(result.Rows.Sum(r => r.PaidInPeriod));
		SummaryDebt = Money.FormatRubShort(result.Rows.Sum(r => r.DebtAtEnd));

		// зарплатные выплаты за период
		var oldPayouts = Payouts;
		Payouts = Rows.Keep(oldPayouts, await _salary.PayoutsAsync(from, to));
	}

	[RelayCommand]
	private void ShowPreviousPart() => Show(PreviousPart);

	[RelayCommand]
	private void ShowCurrentPart() => Show(CurrentPart);

	/// <summary>
	/// Changes only the bounds and their highlighting; the table is not recalculated here.
	/// </summary>
	private void Show((DateTime From, DateTime To) period)
	{
		From = period.From;
		To = period.To;
	}

	[RelayCommand]
	private Task Refresh() => LoadAsync();

	[RelayCommand]
	private async Task Pay()
	{
		// A payout needs a selected employee row.
		if (SelectedRow is not { } row) { Dialogs.Warning("Выберите сотрудника в списке."); return; }
		var accounts = await _money.CashAccountsAsync();
		// Only non-bank accounts are offered as cash desks for the payout.
		var desks = accounts.Where(d => d.Type != CashAccountType.Bank).ToList();
		var debt = await _salary.DebtAsync(row.Employee.Id);
		var overpayAllowed = await _money.SalaryOverpayAllowedAsync();
		// Reloads only when the dialog reports success, so cancelling leaves the page untouched.
		if (EditDialog.Open(new SalaryPayoutEditorViewModel(_money, row.Employee, desks, debt, overpayAllowed)))
			await LoadAsync();
	}

	/// <summary>Удаление выплаты; причина удаления попадает в журнал денег.</summary>
	[RelayCommand]
	private async Task DeletePayout()
	{
		// The pattern rejects both no selection and an already cancelled payout.
		if (SelectedPayout is not { IsCanceled: false } payout)
		{
			Dialogs.Warning("Выберите действующую выплату в списке.");
			return;
		}
		// The text entered in the editor becomes the cancellation reason for CancelOperationAsync;
		// the amount is shown with its sign inverted.
		if (EditDialog.Open(new NameEditorViewModel($"Удаление выплаты {Money.FormatRub(-payout.Amount)} — {payout.Employee?.FullName}", "Причина удаления * (попадёт в журнал денег)", null,
			editor => _money.CancelOperationAsync(payout.Id, editor.Name)) { SubmitText = "Удалить" }))
			await LoadAsync();
	}

	/// <summary>Открывает заказ-наряд выбранной строки расшифровки.</summary>
	[RelayCommand]
	private async Task OpenOrder()
	{
		// Lines without a work order id are rejected, as is having no line selected.
		if (SelectedLine?.WorkOrderId is not { } orderId)
		{
			Dialogs.Warning("Выберите в расшифровке строку с нарядом.");
			return;
		}
		await OrderPages.OpenAsync(_orders, orderId);
	}

	/// <summary>Печать расчётных листов за выбранный период через окно предпросмотра.</summary>
	[RelayCommand]
	private Task Print()
	{
		// Does nothing unless both bounds are set; the bounds are not checked for order here.
		if (From is not { } from || To is not { } to) return Task.CompletedTask;
		// Passes a factory, so the statement is created only when the preview window calls it.
		return PrintPreviewWindow.ShowAsync(() => _print.CreateAsync(from, to));
	}
}
