using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public partial class MoneyPageViewModel : ObservableObject, ILoadable, ITabbedPage
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private readonly MoneyService money;
    private readonly CashShiftService cashShifts;
    private readonly EmployeeService employees;
    private readonly NamedReferenceService<ExpenseCategory> categories;
    private readonly KktService kkt;
    private readonly VelvoRix.Data.IClock clock;

    /// <summary>Вкладки журнала операций.</summary>
    public const int JournalTab = 0;
    /// <summary>
    /// Tab indexes compared with SelectedTabIndex. Only these two tabs get special handling.
    /// </summary>
    public const int DiscountsTab = 3;

    [ObservableProperty] public partial KktBarViewModel? Register { get; set; }

    [ObservableProperty] public partial List<CashTile> Tiles { get; set; } = [];
    [ObservableProperty] public partial CashTile? SelectedTile { get; set; }

    [ObservableProperty] public partial DateTime? From { get; set; } = DateTime.Today;
    [ObservableProperty] public partial DateTime? To { get; set; } = DateTime.Today;

    /// <summary>«Мусорные» операции (ошибки пользователя) в журнале.</summary>
    [ObservableProperty] public partial bool ShowDeleted { get; set; } = _showDeleted;
    /// <summary>
    /// Static, so the choice to show deleted rows outlives this page model within the process.
    /// </summary>
    private static bool _showDeleted;

    [ObservableProperty] public partial List<MoneyRow> Rows { get; set; } = [];
    /// <summary>Выбранная запись в журнале — по ней кнопка «Удалить».</summary>
    [ObservableProperty] public partial MoneyRow? SelectedRow { get; set; }
    [ObservableProperty] public partial List<CashPeriodRow> Period { get; set; } = [];

    /// <summary>Смены выбранного периода: кто когда открыл и закрыл кассу, сколько денег накопилось.</summary>
    [ObservableProperty] public partial List<CashShift> Shifts { get; set; } = [];

    [ObservableProperty] public partial string? SummaryLead { get; set; }
    [ObservableProperty] public partial string? SummaryIn { get; set; }
    [ObservableProperty] public partial string? SummaryOut { get; set; }
    [ObservableProperty] public partial string? SummaryNote { get; set; }
    [ObservableProperty] public partial string? DiscountSummary { get; set; }

    /// <summary>Аналитика: скидки в проведённых нарядах.</summary>
    [ObservableProperty] public partial List<DiscountRow> Discounts { get; set; } = [];

    /// <summary>
    /// Incremented by every load. A load applies results only if it is still the latest.
    /// </summary>
    private int _loading;

    // Выбор вкладки справа. По умолчанию — журнал кассы.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDiscounts), nameof(ShowsJournal))]
    public partial int SelectedTabIndex { get; set; }

    /// <summary>Скидки считаются только на своей вкладке — не тянет данные зря.</summary>
    public bool ShowsDiscounts => SelectedTabIndex == DiscountsTab;

    public bool ShowsJournal => SelectedTabIndex == JournalTab;

    public MoneyPageViewModel(MoneyService money, CashShiftService cashShifts, EmployeeService employees,
        NamedReferenceService<ExpenseCategory> categories, KktService kkt, VelvoRix.Data.IClock clock)
    {
        this.money = money;
        this.cashShifts = cashShifts;
        this.employees = employees;
        this.categories = categories;
        this.kkt = kkt;
        this.clock = clock;
    }

    public async Task LoadAsync()
    {
        // Номер загрузки: если за время запроса началась другая, устаревший ответ не показываем.
        var version = ++_loading;
        var from = From?.Date ?? DateTime.MinValue;
        // The end is inclusive to the last tick of the To day. A null From or To means unbounded.
        var end = To?.Date.AddDays(1).AddTicks(-1) ?? DateTime.MaxValue;

        // Скидки тянутся только когда смотрят вкладку.
        var withDiscounts = SelectedTabIndex == DiscountsTab;

        if (Register == null)
            Register = await KktBarViewModel.CreateAsync(kkt);
        else
            Register.RefreshAsync();

        var rows = await money.JournalAsync(from, end, true);
        var period = await money.PeriodAsync(From, To);
        // Смены — того же периода: без них видны только движения денег, а смена — то, кто за ними стоял.
        var shifts = await cashShifts.HistoryAsync(from, end);
        var discounts = withDiscounts ? await money.DiscountsAsync(from, end) : [];
        if (version != _loading) return; // за время запроса успела пойти другая загрузка — её и показываем

        // «Все кассы» — итог по всем счетам, дальше — плитка на каждую кассу.
        var tiles = new List<CashTile>
        {
            new("Все кассы", period.Sum(p => p.Net), null)
        };
        // The first tile has a null Account, and Show reads that as "no register filter".
        tiles.AddRange(period.Select(p => new CashTile(p.Account.Name, p.Net, p.Account)));

        // Выбранный счёт переживает перезагрузку (период сменился): сохраняем по id,
        // а не по объекту — после LoadAsync плитка создаётся заново.
        var keep = SelectedTile == null ? _tileAccountId : SelectedTile.Account?.Id;
        // While set, OnSelectedTileChanged ignores the swap, so replacing tiles queues no extra
        // Show or reload. Show runs below anyway.
        _quietTile = true;
        Tiles = VelvoRix.App.Infrastructure.Rows.Keep(Tiles, tiles);
        SelectedTile = Tiles.FirstOrDefault(t => t.Account?.Id == keep) ?? Tiles[0];
        _quietTile = false;

        Shifts = VelvoRix.App.Infrastructure.Rows.Keep(Shifts, shifts);

        Discounts = VelvoRix.App.Infrastructure.Rows.Keep(Discounts, discounts);
        DiscountSummary = discounts.Count == 0
            ? "За этот период скидок в проведённых нарядах нет"
            : $"Нарядов со скидкой: {discounts.Count}, скидок на работы {Money.FormatRubShort(discounts.Sum(d => d.Works))}, "
             + $"на запчасти {Money.FormatRubShort(discounts.Sum(d => d.Parts))}, всего {Money.FormatRubShort(discounts.Sum(d => d.Total))} "
             + $"(от {Money.FormatRubShort(discounts.Sum(d => d.Gross))} без скидки)";

        // Журнал и шапка сумм идут с сервера по датам; выбор кассы только сужает их в памяти.
        _journal = rows;
        _period = period;
        // Until the first full load finishes, a tile click triggers a full reload instead of a
        // local Show.
        _loaded = true;
        Show();
    }

    // Полная выборка периода с сервера — Show только сужает её до выбранной кассы и удалений.
    private List<MoneyJournalRow> _journal = [];
    private List<CashPeriodRow> _period = [];
    private bool _quietTile; // перезагрузка сама переключает плитку — это не клик пользователя
    private bool _loaded;
    private static int? _tileAccountId; // переживает перезагрузку: период сменился — выбор не теряем
    private bool _showQueued;

    private void Show()
    {
        var account = SelectedTile?.Account;
        var rows = _journal;
        Period = VelvoRix.App.Infrastructure.Rows.Keep(Period, account == null ? _period : _period.Where(p => p.Account.Id == account.Id).ToList());
        if (account != null)
        {
            // Строки «Безнал» показываются и в карточной кассе.
            rows = rows.Where(r => r.CashAccount == account.Name || (account.Type == CashAccountType.Card && r.CashAccount == "Безнал")).ToList();
        }

        var deleted = ShowDeleted;
        // Transfers are merged only across all registers. For one register each half stays in its
        // own register's row.
        var passed = Journal(deleted ? rows : rows.Where(r => !r.IsDeleted).ToList(), merge: account == null);
        var visible = passed.Where(r => !r.IsDeleted && !r.IsMerged).ToList();
        // This counts deleted rows of the filtered register whether or not they are shown.
        var hidden = rows.Count(r => r.IsDeleted);
        Rows = VelvoRix.App.Infrastructure.Rows.Keep(Rows, passed);

        // Шапка сумм — по выбранной кассе (в «Все кассы» — без переносов между касс).
        var inSum = visible.Where(r => r.Row.Amount > 0).Sum(r => r.Row.Amount);
        var outSum = -visible.Where(r => r.Row.Amount < 0).Sum(r => r.Row.Amount);
        // Non-cash payments to suppliers are counted separately from the register-filtered rows.
        var noCash = -rows.Where(r => !r.IsDeleted && r.Amount < 0 && r.CashAccount == "Безнал").Sum(r => r.Amount);
        if (From.HasValue || To.HasValue)
        {
            var lead = PeriodWords.Of(From, To, clock.Now.Date, upper: true);
            SummaryLead = string.IsNullOrEmpty(lead) ? "Пришло " : lead + " пришло ";
        }
        else
        {
            SummaryLead = "За всё время пришло ";
        }
        // The sign appears only for a non-zero sum, so zero shows without "+" or "−".
        SummaryIn = (inSum == 0 ? "" : "+") + Money.FormatRubShort(inSum);
        SummaryOut = (outSum == 0 ? "" : "−") + Money.FormatRubShort(outSum);
        SummaryNote = (noCash == 0 ? "" : ", из них безналом поставщикам " + Money.FormatRubShort(noCash) + " — в кассы не входит")
                      + (hidden == 0 ? "" : deleted ? $". Удалённых операций: {hidden} (зачёркнуты, в суммы не входят)" : $". Скрыто удалённых операций: {hidden}");
    }

    /// <summary>
    /// Переносы: расход в одной кассе и поступление в другой — это один перенос; в журнале он
    /// выводится одной строкой «Касса1 → Касса2», вторая часть пары не показывается.
    /// </summary>
    private List<MoneyRow> Journal(List<MoneyJournalRow> rows, bool merge)
    {
        // Each incoming transfer must have a unique, non-null OperationId, otherwise ToDictionary
        // throws. With merge off the map is empty and nothing pairs.
        var inById = merge ? rows.Where(r => r.OperationKind == CashOperationKind.TransferIn).ToDictionary(r => r.OperationId!.Value) : [];
        var done = new HashSet<MoneyJournalRow>();
        var shaped = new List<(MoneyJournalRow Row, string Account, bool Transfer)>();
        foreach (var r in rows)
        {
            if (done.Contains(r)) continue;
            // The outgoing half finds its incoming half through PairId. The incoming half is
            // marked done and skipped later.
            if (r.OperationKind == CashOperationKind.TransferOut && r.PairId is int id && inById.TryGetValue(id, out var part))
            {
                done.Add(part);
                shaped.Add((r, r.CashAccount + " → " + part.CashAccount, true));
            }
            else
            {
                shaped.Add((r, r.CashAccount, false));
            }
        }

        var today = clock.Now.Date;
        var days = shaped.GroupBy(i => i.Row.Date.Date)
            .ToDictionary(g => g.Key, g =>
            {
                // Day totals leave out deleted rows and transfers, which move money without
                // changing the total.
                var sums = g.Where(i => !i.Row.IsDeleted && !i.Transfer).Select(i => i.Row.Amount).ToList();
                var inSum = sums.Where(y => y > 0).Sum();
                var outSum = -sums.Where(y => y < 0).Sum();
                var sum = string.Join(", ", new[] { inSum > 0 ? "+" + Money.FormatRubShort(inSum) : null, outSum > 0 ? "−" + Money.FormatRubShort(outSum) : null }.OfType<string>());
                var date = g.Key;
                var week = date.ToString("dddd", Ru);
                // The heading is "Сегодня", "Вчера" or the weekday with a capital letter. The
                // caption adds the year only for earlier years.
                var head = date == today ? "Сегодня"
                    : date == today.AddDays(-1) ? "Вчера"
                    : char.ToUpper(week[0]) + week[1..];
                var name = date >= today.AddDays(-1) ? week + ", " + date.ToString("d MMMM", Ru)
                    : date.Year == today.Year ? date.ToString("d MMMM", Ru)
                    : date.ToString("d MMMM yyyy", Ru);
                return new MoneyDay(date, head, name, sum);
            });
        // Every row's day is present, because the days were grouped from this same list.
        return shaped.Select(i => MoneyRow.Of(i.Row, days[i.Row.Date.Date], i.Account, i.Transfer)).ToList();
    }

    [RelayCommand] private Task Refresh() => LoadAsync();

    partial void OnSelectedTileChanged(CashTile? value)
    {
        if (value == null || _quietTile) return;
        // Remembered first, so a reload started from any path restores this tile.
        _tileAccountId = value.Account?.Id; // выбор запоминается сразу
        if (!_loaded) { Reload(); return; }
        // Rapid clicks merge into one Show, run at Background priority.
        if (_showQueued) return;
        _showQueued = true;
        Dispatcher.CurrentDispatcher.InvokeAsync(() => { _showQueued = false; Show(); }, DispatcherPriority.Background);
    }
    partial void OnShowDeletedChanged(bool value) { _showDeleted = value; Reload(); }
    partial void OnSelectedTabIndexChanged(int value) => Reload();

    private async void Reload() => await LoadAsync();

    [RelayCommand] private Task Deposit() => OpenAsync(CashOperationMode.Deposit);
    [RelayCommand] private Task Withdraw() => OpenAsync(CashOperationMode.Withdrawal);
    [RelayCommand] private Task Expense() => OpenAsync(CashOperationMode.Expense);
    [RelayCommand] private Task Transfer() => OpenAsync(CashOperationMode.Transfer);

    private async Task OpenAsync(CashOperationMode mode)
    {
        var model = new CashOperationEditorViewModel(money, mode,
            await money.CashAccountsAsync(),
            (await categories.ListAsync()).Where(c => c.IsActive).ToList(),
            (await employees.GetAllAsync()).Where(e => e.IsActive).ToList());

        // Страница открыта с плиткой: в диалоге сразу выбрана та касса.
        // На «Все кассы» выбора нет — кассу выбирают в диалоге.
        var chosen = SelectedTile?.Account;
        // The dialog has its own account objects, so the match is by Id.
        if (chosen != null && model.Accounts.FirstOrDefault(a => a.Id == chosen.Id) is { } match)
            model.SelectedAccount = match;

        // Reload happens only when the dialog is confirmed.
        if (EditDialog.Open(model)) await LoadAsync();
    }

    /// <summary>«Ошиблись в чеке — уберите из журнала»: пометка в журнале с причиной удаления.</summary>
    [RelayCommand]
    private async Task DeleteOperation()
    {
        // Only a selected, not yet deleted row with its own OperationId can be deleted here.
        if (SelectedRow?.Row is not { } row) { Dialogs.Warning("Выберите строку в журнале."); return; }
        if (row.IsDeleted) { Dialogs.Warning("Эта операция уже удалена."); return; }
        // Здесь удаляется только своя кассовая операция; оплата наряда, аванс, оплата поставщику и возврат от поставщика удаляются в своих документах.
        if (row.OperationId is not { } id)
        {
            Dialogs.Warning(row.PaymentId != null ? "Оплаты наряда удаляются в самом наряде (вкладка «Оплаты»), авансы — в карточке клиента."
                : "Эту операцию удаляют в её документе: оплату поставщику — распроведением прихода, возврат от поставщика — отменой возврата.");
            return;
        }

        // The journal reloads only after the deletion is confirmed in the dialog.
        if (EditDialog.Open(new NameEditorViewModel($"Удаление: {row.What} ({Money.FormatRubShort(row.Amount)})", "Причина удаления * (останется в журнале)", null, e => money.CancelOperationAsync(id, e.Name)) { SubmitText = "Удалить" }))
            await LoadAsync();
    }
}
