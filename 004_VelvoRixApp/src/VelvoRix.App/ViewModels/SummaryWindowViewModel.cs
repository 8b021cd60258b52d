/*
 * Builds the owner's summary window for a chosen date range. Each refresh loads the organization
 * name (until one is found) and the salary periods, then works out the current and previous parts
 * of the month relative to today. It fetches the report figures for the From–To range and turns
 * them into metric tiles and row lists for cash, orders, attention items, top works and output. It
 * also stores the facts that the AI text command later sends to the text service. Changing From or
 * To only re-marks the part buttons; the figures reload only when Refresh runs.
 */
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// Сводка для владельца за день или период: деньги, наряды, что требует внимания,
/// сравнение с прошлым периодом и текст ИИ-помощника по этим цифрам.
public partial class SummaryWindowViewModel : DocumentViewModel, IPeriodSteps
{
    /// <summary>
    /// All numbers and dates are formatted with this culture, so thousands separators and day and
    /// month names come out Russian whatever the system culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    private readonly SummaryServices _s;
    private string? _organization;
    /// <summary>
    /// Holds the defaults until the first refresh loads the real settings; Step and the comparison
    /// labels read whatever is stored here.
    /// </summary>
    private SalaryPeriods _periods = SalaryPeriods.Default;

    public SummaryWindowViewModel(SummaryServices services)
    {
        // Both bounds start on the same date, so the first load shows a single day.
        _s = services;
        // Открытие — сегодняшний день.
        From = To = services.Clock.Now.Date;
    }

    /// <summary>
    /// The organization name is added only after a refresh has found a non-blank name.
    /// </summary>
    public override string Title => !string.IsNullOrWhiteSpace(_organization) ? $"Сводка — {_organization}" : "Сводка";

    protected override bool OneActionAtATime => false;

    public override double WindowWidth => 1200;

    public override double WindowHeight => 820;

    [ObservableProperty] private DateTime? from;
    [ObservableProperty] private DateTime? to;

    /// <summary>
    /// Editing a bound does not reload figures; it only updates which part button shows as
    /// selected.
    /// </summary>
    partial void OnFromChanged(DateTime? value) => MarkParts();

    partial void OnToChanged(DateTime? value) => MarkParts();

    /// Сегодняшняя дата по часам программы.
    private DateTime Today => _s.Clock.Now.Date;

    /// Прошлая и текущая части месяца по настройкам зарплаты — для кнопок быстрого выбора.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviousPartCaption), nameof(PreviousPartTag), nameof(PreviousPartTip))]
    private (DateTime From, DateTime To) previousPart;

    /// <summary>
    /// The generated setter raises change notifications for the caption, tag and tip, because those
    /// are computed from this tuple.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentPartCaption), nameof(CurrentPartTag), nameof(CurrentPartTip))]
    private (DateTime From, DateTime To) currentPart;

    /// Подпись кнопки-части; точные даты — во всплывающей подсказке.
    public string PreviousPartCaption => SalaryPeriods.Caption(PreviousPart.From, PreviousPart.To, Today);

    public string CurrentPartCaption => SalaryPeriods.Caption(CurrentPart.From, CurrentPart.To, Today);

    public string PreviousPartTip =>
        $"Прошлая часть месяца: {PreviousPart.From:dd.MM.yyyy} — {PreviousPart.To:dd.MM.yyyy}. Части — Настройки → «Зарплата».";

    public string CurrentPartTip =>
        $"Текущая часть месяца: {CurrentPart.From:dd.MM.yyyy} — {CurrentPart.To:dd.MM.yyyy}. Части — Настройки → «Зарплата».";

    /// «on» — выбранные границы совпадают с этой частью месяца.
    public string? PreviousPartTag => Chosen(PreviousPart) ? "on" : null;

    public string? CurrentPartTag => Chosen(CurrentPart) ? "on" : null;

    /// <summary>
    /// Only the date parts of the bounds are compared. If either bound is null, the range never
    /// counts as a chosen part.
    /// </summary>
    private bool Chosen((DateTime From, DateTime To) part) =>
        From?.Date == part.From && To?.Date == part.To;

    /// Смена границ меняет отметку выбранной части на кнопках.
    private void MarkParts()
    {
        // Both tags depend on From and To, which the generator cannot link automatically, so the
        // notifications are raised here by hand.
        OnPropertyChanged(nameof(PreviousPartTag));
        OnPropertyChanged(nameof(CurrentPartTag));
    }

    /// реализация `IPeriodSteps` для границ-полей «DatePicker»: шаг по тому же
    /// графику: часть месяца — к соседней части.
    public (DateTime From, DateTime To)? Step(DateTime from, DateTime to, int direction) =>
        _periods.IsPart(from, to) ? _periods.Step((from.Date, to.Date), direction) : null;

    /// Заполняет границы датами части месяца.
    [RelayCommand]
    private void ShowPreviousPart() => (From, To) = (PreviousPart.From, PreviousPart.To);

    /// <summary>
    /// Setting the tuple assigns From and then To, and each assignment re-marks the parts; the
    /// figures wait for Refresh.
    /// </summary>
    [RelayCommand]
    private void ShowCurrentPart() => (From, To) = (CurrentPart.From, CurrentPart.To);

    /// Заголовок просмотра: «01.10.2025 — 31.10.2025» или «понедельник, 27 октября».
    [ObservableProperty] private string? periodText;

    /// Плашки чисел; у работ, запчастей и выручки — изменение к прошлому периоду.
    [ObservableProperty] private IReadOnlyList<SummaryMetric> metrics = [];
    /// <summary>
    /// Cash rows hold one row per account, then an optional expenses row and a total row, all built
    /// in RefreshAsync.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SummaryRow> cash = [];
    [ObservableProperty] private IReadOnlyList<SummaryRow> orders = [];
    [ObservableProperty] private IReadOnlyList<SummaryRow> attention = [];
    [ObservableProperty] private IReadOnlyList<SummaryRow> topWorks = [];
    [ObservableProperty] private IReadOnlyList<SummaryRow> output = [];

    /// Первая загрузка окна.
    public Task LoadAsync() => RefreshAsync(null);

    /// <summary>
    /// The command parameter is ignored; every refresh reads the current From and To.
    /// </summary>
    [RelayCommand]
    private Task Refresh(string? _) => RefreshAsync(null);

    private Task RefreshAsync(string? _) => RunAsync(async () =>
    {
        // The name is cached after the first non-null result. A null organization or name is asked
        // for again on the next refresh.
        if (_organization is null)
        {
            var organization = await _s.Organizations.GetAsync();
            _organization = organization?.Name;
        }
        // Periods are re-read on every refresh so that changes to the salary settings take effect.
        // The part buttons are always computed around today, not around the selected range.
        _periods = await _s.Periods.GetAsync();
        CurrentPart = _periods.PartOf(Today);
        PreviousPart = _periods.Step(CurrentPart, -1);
        // A missing From falls back to now and a missing To falls back to From, and both are then
        // cut to the date. For example, From 5 Oct with To empty gives the single day 5 Oct.
        var from = From ?? _s.Clock.Now;
        var to = To ?? from;
        from = from.Date;
        to = to.Date;
        // A single day never counts as a part. Only when the range is a part is the previous part
        // passed as the explicit comparison range; otherwise null is passed.
        var isPart = from != to && _periods.IsPart(from, to);
        var figures = await _s.Reports.SummaryAsync(from, to, isPart ? _periods.Step((from, to), -1) : null);
        var previous = figures.Previous;
        // Example: a single day on Monday 27 Oct compares "к понедельнику неделю назад". The range
        // 1–31 Oct passes the whole-month test (1 Nov minus one day is 31 Oct). A part on a
        // non-monthly schedule compares to the previous part.
        var comparedTo = from == to ? $"к {Weekday(from.AddDays(-7))} неделю назад"
            : !isPart || _periods.Monthly
                ? (from.Day == 1 && to == from.AddMonths(1).AddDays(-1) ? "к тем же дням прошлого месяца" : "к прошлому такому же периоду")
            : "к прошлой части месяца";
        // A single day is shown as its weekday and date; a longer range is shown as two numeric
        // dates.
        PeriodText = from == to
            ? from.ToString("dddd, d MMMM", Ru)
            : $"{from:dd.MM.yyyy} — {to:dd.MM.yyyy}";
        // Only works, parts and revenue carry a change against the previous period and a good or
        // bad tone. Unpaid turns bad whenever it is above zero.
        Metrics =
        [
            new("Работы", Rub(figures.Works), Delta(figures.Works, previous?.Works, comparedTo), SummaryTone.Plain, Tone(figures.Works, previous?.Works)),
            new("Запчасти, продажа", Rub(figures.Parts), Delta(figures.Parts, previous?.Parts, comparedTo), SummaryTone.Plain, Tone(figures.Parts, previous?.Parts)),
            new("Закупка этих запчастей", Rub(figures.PartsCost), "себестоимость партий"),
            new("Доход с запчастей", Rub(figures.PartsIncome), figures.Markup is { } margin ? $"наценка {margin:0} %" : null),
            new("Выручка", Rub(figures.Revenue), Delta(figures.Revenue, previous?.Revenue, comparedTo), SummaryTone.Plain, Tone(figures.Revenue, previous?.Revenue)),
            new("Проведено нарядов", figures.Closed.ToString(Ru), figures.Closed == 0 ? null : $"средний чек {Rub(figures.AverageCheck)}"),
            new("Скидки", Rub(figures.Discounts), figures.DiscountOrders == 0 ? null : $"в {OrdersText(figures.DiscountOrders)}"),
            new("Не оплачено", Rub(figures.Unpaid), figures.UnpaidOrders == 0 ? "по нарядам в работе" : $"{OrdersText(figures.UnpaidOrders)} в работе",
                figures.Unpaid > 0 ? SummaryTone.Bad : SummaryTone.Plain)
        ];
        // An account is listed if it had any movement or is still active, so an inactive account
        // with no movement is hidden. Each row shows the account's net In minus Out.
        var cash = figures.Cash
            .Where(c => c.In != 0 || c.Out != 0 || c.Account.IsActive)
            .Select(c => new SummaryRow(c.Account.Name, Signed(c.In - c.Out), c.In - c.Out < 0 ? SummaryTone.Bad : SummaryTone.Plain))
            .ToList();
        // Expenses are shown as a negative row after the accounts, and then the total row shows
        // CashIn minus CashOut.
        if (figures.Expenses != 0)
            cash.Add(new("из них расходы", Signed(-figures.Expenses), SummaryTone.Bad));
        cash.Add(new(from == to ? "Итого за день" : "Итого за период", Signed(figures.CashIn - figures.CashOut), IsTotal: true));
        Cash = cash;
        Orders =
        [
            new("В работе", figures.InWork.ToString(Ru)),
            new("Ждут запчастей", figures.WaitingParts.ToString(Ru), figures.WaitingParts > 0 ? SummaryTone.Warning : SummaryTone.Plain),
            new("Оплачены, ждут выдачи", figures.Paid.ToString(Ru)),
            new(from == to ? "Открыто за день" : "Открыто за период", figures.OpenedInPeriod.ToString(Ru)),
            new(from == to ? "Проведено за день" : "Проведено за период", figures.Closed.ToString(Ru)),
            new("Запись на завтра", Cars(figures.RecordsTomorrow)),
        ];
        // The four attention sources are awaited one after another; each count of zero is shown as
        // "нет".
        var differences = await _s.Differences.OpenAsync();
        var cancelled = await _s.Brief.CancelledAllAsync();
        var missed = await _s.Calls.MissedAsync();
        var reorder = await _s.Reorder.CountAsync();
        Attention =
        [
            new("Расхождения при пересменке", differences.Count == 0 ? "нет" : differences.Count.ToString(Ru), differences.Count > 0 ? SummaryTone.Bad : SummaryTone.Plain),
            new("Отменено поставщиком, не перезаказано", cancelled.Count == 0 ? "нет" : $"{cancelled.Count} поз.", cancelled.Count > 0 ? SummaryTone.Bad : SummaryTone.Plain),
            new("Пропущенные без перезвона", missed.Count == 0 ? "нет" : missed.Count.ToString(Ru), missed.Count > 0 ? SummaryTone.Warning : SummaryTone.Plain),
            new("Нужно заказать", reorder == 0 ? "нет" : $"{reorder} поз.", reorder > 0 ? SummaryTone.Warning : SummaryTone.Plain),
        ];
        // The comparison label repeats the same conditions as comparedTo, phrased as a noun, so
        // the two must be kept in step.
        _facts = SummaryTextService.FactsOf(figures,
            new(differences.Count, cancelled.Count, missed.Count, reorder),
            PeriodText!,
            from == to
                ? $"тот же день неделю назад ({from.AddDays(-7):dd.MM})"
                : !isPart || _periods.Monthly
                    ? (from.Day == 1 && to == from.AddMonths(1).AddDays(-1) ? "прошлый месяц" : "прошлый такой же период")
                    : "прошлая часть месяца");
        // Old AI text is cleared because the facts have just been replaced. Write compares
        // fact-list references to drop results that arrive late.
        TextSentences = [];
        TextTitle = null;
        TextNote = null;
        TextError = null;
        // Availability of the text service is checked again on each refresh.
        CanWrite = await _s.Text.CanWriteAsync();
        // An empty list gets a single placeholder row, so the table is never blank.
        TopWorks = figures.TopWorks.Count == 0
            ? [new("Проведённых работ за период нет", "")]
            : figures.TopWorks.Select(w => new SummaryRow(w.Name, $"{w.Count} · {Rub(w.Amount)}")).ToList();
        // The output total is the works sum from the figures, not a sum of the rows above it.
        Output = figures.Output.Count == 0
            ? [new("Выработки за период нет", "")]
            : [.. figures.Output.Select(o => new SummaryRow(o.Name, Rub(o.Amount))),
                new("Итого по работам", Rub(figures.Works), IsTotal: true)];
    });

    /// <param name="kopecks">Сумма в копейках; выводится в рублях без копеек: «11 235 ₽».</param>
    private static string Rub(long kopecks) => (kopecks / 100m).ToString("#,0", Ru) + " ₽";

    /// Знак минус — отдельным знаком, как в учетных отчетах.
    private static string Signed(long kopecks) => (kopecks > 0 ? "+" : kopecks < 0 ? "−" : "") + Rub(Math.Abs(kopecks));

    /// Изменение к прошлому периоду в процентах; null — если сравнивать не с чем.
    private static string? Delta(long now, long? before, string comparedTo)
    {
        // With no previous figures there is nothing to compare, so no text is shown.
        if (before is not { } value) return null;
        // A zero baseline would divide by zero. Zero against zero reads as unchanged; growth from
        // zero shows no percentage.
        if (value == 0) return now == 0 ? "как и тогда" : null;
        // The decimal cast keeps the fraction before rounding. For example, 12 000 against 10 000
        // gives +20, and 10 004 against 10 000 rounds to 0.
        var percent = (int)Math.Round(((decimal)(now - value) * 100 / value), MidpointRounding.AwayFromZero);
        // A rounded zero reads "без изменений". Negative changes use the same minus character as
        // Signed.
        return percent == 0 ? "без изменений" : $"{(percent > 0 ? "+" : "−")}{Math.Abs(percent)} % {comparedTo}";
    }

    /// <summary>
    /// The tone is good for growth and bad for a drop. It stays plain when there is no baseline or
    /// the baseline is zero, which matches the cases where Delta gives no percentage.
    /// </summary>
    private static SummaryTone Tone(long now, long? before) =>
        before is not { } value || value == 0 || now == value ? SummaryTone.Plain : now > value ? SummaryTone.Good : SummaryTone.Bad;

    /// <summary>
    /// Gives the dative form used after "к": masculine days add "у" (понедельник → понедельнику),
    /// and the feminine and neuter days are listed explicitly.
    /// </summary>
    private static string Weekday(DateTime day) => day.ToString("dddd", Ru) switch
    {
        "среда" => "среде",
        "пятница" => "пятнице",
        "суббота" => "субботе",
        "воскресенье" => "воскресенью",
        var word => word + "у",
    };

    /// <summary>
    /// Picks the prepositional singular for counts ending in 1 except 11: 1 and 21 give "наряде",
    /// while 11 and 5 give "нарядах".
    /// </summary>
    private static string OrdersText(int count) => count % 10 == 1 && count % 100 != 11 ? $"{count} наряде" : $"{count} нарядах";

    /// «1 машина / 2 машины / 5 машин».
    private static string Cars(int count) => (count % 10, count % 100) switch
    {
        (1, not 11) => $"{count} машина",
        (2 or 3 or 4, var less) when less is not (12 or 13 or 14) => $"{count} машины",
        _ => $"{count} машин",
    };

    /// Текст ИИ-помощника по фактам этой сводки.
    [ObservableProperty] private IReadOnlyList<string> textSentences = [];
    [ObservableProperty] private string? textTitle;
    [ObservableProperty] private string? textNote;
    [ObservableProperty] private string? textError;
    /// <summary>
    /// Set on each refresh from the text service.
    /// </summary>
    [ObservableProperty] private bool canWrite;
    [ObservableProperty] private bool isWriting;
    /// <summary>
    /// Replaced on every refresh. The list's reference also serves as the marker of which summary a
    /// written text belongs to.
    /// </summary>
    private IReadOnlyList<SummaryFact> _facts = [];

    /// <summary>
    /// HasText is computed from the sentences, so its notification is raised here.
    /// </summary>
    partial void OnTextSentencesChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(HasText));

    public bool HasText => TextSentences.Count > 0;

    [RelayCommand]
    private async Task Write(SummaryTask task)
    {
        // Ignores repeated clicks while writing, and does nothing before a refresh has produced
        // facts.
        if (IsWriting || _facts.Count == 0) return;
        IsWriting = true;
        TextError = null;
        TextTitle = AuditFormatter.EnumCaption(task);
        TextSentences = [];
        TextNote = null;
        // Keeps the facts this request was made for, so the result can be matched against them
        // after the await.
        var facts = _facts;
        try
        {
            var result = await _s.Text.WriteAsync(task, facts);
            // If a refresh ran during the await, the text describes old figures and is dropped.
            // IsWriting is still reset in finally.
            if (!ReferenceEquals(facts, _facts)) return;
            TextSentences = result.Sentences;
            // Dropped counts the sentences the service removed; it is reported only when above
            // zero.
            TextNote = "Написал ИИ-помощник по цифрам этой сводки; все числа в тексте сверены с ними"
                + (result.Dropped > 0 ? $"; убрано фраз с числами не из сводки: {result.Dropped}." : ".");
        }
        catch (ServiceException ex) { if (ReferenceEquals(facts, _facts)) TextError = ex.Message; }
        finally { IsWriting = false; }
    }

}
