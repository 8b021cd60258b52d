using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvoRix.Data.Entities;
using VelvoRix.App;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Orders;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Day calendar: records laid out by post columns (or by performers), a cast line above (who is on shift), working hours
/// and days off. Drag to move; a quick create; a double-click opens the card.
/// </summary>
public partial class CalendarPageViewModel(OrderServices s, NamedReferenceService<Post> posts, WorkingHoursService workingHours, PostOrderService postOrder) : ObservableObject, ILoadable, INavigationTarget
{
    private readonly OrderServices _s = s;
    private readonly NamedReferenceService<Post> _posts = posts;
    private readonly WorkingHoursService _hoursService = workingHours;
    private readonly PostOrderService _postOrder = postOrder;

    /// <summary>
    /// Held until the view takes it through TakeReveal; it is taken only once.
    /// </summary>
    private AppointmentBlock? _reveal;

    private DateTime? _shownDay; // the day the view was last shifted to
    private List<Appointment> _appointments = [];
    private List<Employee> _onShift = [];
    private DaySchedule? _schedule; // the hours of the shown day
    private TimeSpan _gridStart = WorkingHours.DefaultOpen;
    private TimeSpan _gridEnd = WorkingHours.DefaultClose;
    private TimeSpan _open = WorkingHours.DefaultOpen;
    private List<Post> _activePosts = [];
    /// <summary>
    /// Each read takes a token, and only the read holding the latest token applies its results.
    /// </summary>
    private readonly Latest _dayRead = new();

    public async Task OpenAsync(object? target)
    {
        // A booking waits for its time: we keep it and show the day.
        if (target is PendingBooking booking)
        {
            // Set before the load; loading never clears it, so the strip survives day switches.
            Pending = booking;
            await LoadAsync();
            return;
        }
        if (target is not AppointmentRef record) { await LoadAsync(); return; }
        // The day silently, to do it once: the day's load below is already the start of our record's day.
        _quietDayChange = true;
        Day = record.Day.Date;
        _quietDayChange = false;
        await LoadAsync();
        // We find it among the ones we have loaded: it is selected and marked for the reveal.
        Selected = Columns.SelectMany(c => c.Blocks).FirstOrDefault(b => b.Appointment.Id == record.Id);
        _reveal = Selected;
        RevealRequested?.Invoke();
    }

    /// <summary>We found the record of another page: let the calendar itself put it to the middle.</summary>
    public event Action? RevealRequested;

    /// <summary>The reveal mark, once; the view asks for it after its own start-up scroll, so as not to lose it.</summary>
    public AppointmentBlock? TakeReveal()
    {
        var found = _reveal;
        _reveal = null;
        return found;
    }

    /// <summary>The scale: pixels per minute, fitted to the height of the grid.</summary>
    public double PixelsPerMinute { get; private set; } = 1.3;

    /// <summary>The workable zoom range.</summary>
    public const double MinPixelsPerMinute = 0.7, MaxPixelsPerMinute = 3;

    /// <summary>The height of the visible part of the grid: by it we take the scale.</summary>
    private double _gridHeight; // the workable height: as it is measured, the scale goes, and the layout updates along with it

    private WorkingHours? _workingHours; // cached for the layout on scale changes
    private const int Step = 15;         // the step of the drag and of the creation, min

    /// <summary>The working space below the cast line: the scale is taken from it.</summary>
    public void SetGridHeight(double height)
    {
        // Changes under 1 px are ignored so measuring jitter does not rebuild the grid.
        if (height <= 0 || Math.Abs(height - _gridHeight) < 1)
            return;
        _gridHeight = height;
        // With no hours loaded yet, the fitting is done by the day load.
        if (_workingHours is null)
            return;
        // We fit the scale to the height: with the new scale the whole of the grid is laid out again,
        // the position and the height of the records will be right away.
        var scale = PixelsPerMinute;
        FitScale();
        // At the edges of the zoom range the height does not change: the layout is the same, and rebuilding it does no good.
        if (Math.Abs(scale - PixelsPerMinute) < 0.001)
            return;
        LayOutDay(_workingHours, _appointments);
        BuildColumns();
    }

    /// <summary>The scale from the grid height and the length of the day's grid.</summary>
    private void FitScale()
    {
        // Example: a 07:00–20:00 grid is 780 min; a height of 975 px gives 1.25 px/min. A height
        // of 300 px gives 0.38, which is clamped to 0.7, so the grid scrolls. With zero height or
        // length the scale stays as it was.
        var minutes = (_gridEnd - _gridStart).TotalMinutes;
        if (_gridHeight > 0 && minutes > 0)
            PixelsPerMinute = Math.Clamp(_gridHeight / minutes, MinPixelsPerMinute, MaxPixelsPerMinute);
    }

    /// <summary>The width of the column, as the view measures it.</summary>
    public const double MinColumnWidth = 200;

    public void SetColumnWidth(double width)
    {
        // Floored to whole pixels and never narrower than 200; differences under 1 px do nothing.
        width = Math.Max(MinColumnWidth, Math.Floor(width));
        if (Math.Abs(width - ColumnWidth) < 1)
            return;
        ColumnWidth = width;
        BuildColumns();
    }

    [ObservableProperty] public partial double ColumnWidth { get; set; } = 230; // the width of the column: the blocks follow it
    private double BlocksWidth => ColumnWidth - 12; // the width of the blocks: a column without its margins

    // The present-time line (UpdateNow moves it).
    [ObservablePropertyAttribute] public partial bool ShowNow { get; set; }
    [ObservablePropertyAttribute] public partial double NowTop { get; set; }
    [ObservablePropertyAttribute] public partial string NowText { get; set; } = "";
    public void UpdateNow()
    {
        var now = _s.Clock.Now;
        // The time since midnight of the shown day. It is used only when today is shown, so it
        // stays within one day there.
        var t = now - Day.Date;
        ShowNow = now.Date == Day.Date && t >= _gridStart && t <= _gridEnd; // only on the shown day and within the grid
        NowTop = ShowNow ? Y(t) : 0;
        NowText = now.ToString("HH:mm");
    }

    /// <summary>The target vertical offset of the grid: half an hour before opening, by the scale.</summary>
    public double StartOffset => Math.Max(0, Y(_open) - 30 * PixelsPerMinute);

    /// <summary>We shift to the day: the view will go up to its working hours.</summary>
    public event Action? DayShown;

    // The hour marks on the scale: the grid spans the working hours and all the records of the day.
    [ObservablePropertyAttribute] public partial double CanvasHeight { get; set; }
    [ObservablePropertyAttribute] public partial List<HourMark> Hours { get; set; } = [];
    [ObservablePropertyAttribute] public partial List<HourMark> HalfHours { get; set; } = [];
    [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(HasClosed))] public partial List<OffHours> Closed { get; set; } = [];
    public bool HasClosed => Closed.Count > 0;
    [ObservablePropertyAttribute] public partial string HoursText { get; set; } = "";   // «работаем … / выходной»
    [ObservablePropertyAttribute] public partial string OnShiftText { get; set; } = ""; // who is on the day shift (the cast line above)

    [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(DayText), nameof(WeekdayText), nameof(IsTodayShown))]
    public partial DateTime Day { get; set; } = DateTime.Today;
    /// <summary>
    /// DayText uses the current culture, while WeekdayText always uses ru-RU. Capitalized
    /// upper-cases only the first character and leaves an empty text as is.
    /// </summary>
    public string DayText => Capitalized(Day.ToString("dddd, d MMMM yyyy"));
    public string WeekdayText => Capitalized(Day.ToString("dddd", CultureInfo.GetCultureInfo("ru-RU")));
    private static string Capitalized(string text) => text.Length == 0 ? text : char.ToUpper(text[0]) + text.Substring(1);
    private bool _quietDayChange; // the code itself changes the day: no reload from the day's change

    partial void OnDayChanged(DateTime value)
    {
        if (!_quietDayChange)
            Reload();
    }

    [ObservablePropertyAttribute] public partial string? DayOffNote { get; set; } // «выходной» for a day off
    public bool IsTodayShown => Day.Date == _s.Clock.Now.Date;

    [ObservablePropertyAttribute] public partial string? SummaryCount { get; set; }     // the strip formats its line itself
    [ObservablePropertyAttribute] public partial string? SummaryWord { get; set; }     // the count's word
    [ObservablePropertyAttribute] public partial string? SummaryLoadLead { get; set; } // the lead to the load (it is absent with no records)
    [ObservablePropertyAttribute] public partial string? SummaryLoad { get; set; }     // the load by itself, no brackets
    [ObservablePropertyAttribute] public partial string? SummaryOverlap { get; set; }  // there are clashing (it is absent with none)

    [ObservablePropertyAttribute] public partial string? SummaryShift { get; set; }
    [ObservablePropertyAttribute] public partial bool HasNoPosts { get; set; }

    [ObservablePropertyAttribute] public partial bool ByPerformers { get; set; }
    [ObservablePropertyAttribute] public partial List<CalendarColumn> Columns { get; set; } = [];
    [ObservablePropertyAttribute] public partial AppointmentBlock? Selected { get; set; }
    [ObservablePropertyAttribute] public partial string? Summary { get; set; }

    partial void OnByPerformersChanged(bool value) => BuildColumns();

    /// <summary>
    /// Clears the old block first so that at most one block has IsSelected set.
    /// </summary>
    partial void OnSelectedChanged(AppointmentBlock? oldValue, AppointmentBlock? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;
    }

    /// <summary>A booking waiting for its time: a click on a free place opens the editor with it. See <see cref="PendingBooking"/>.</summary>
    [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(IsPicking), nameof(PendingText))]
    public partial PendingBooking? Pending { get; set; }

    public bool IsPicking => Pending is not null;
    public string? PendingText => Pending is { } booking
        ? $"Запись {booking.Caption}. Выберите время: щёлкните по свободному месту в нужном посте (можно перейти на другой день)."
        : null;

    [RelayCommand] private void CancelPending() => Pending = null;
    public bool CanCancelRecords => !_s.Session.IsLimited && !_s.Session.IsOfficePc; // neither a master nor the office PC cancels records

    /// <summary>
    /// May this entry be changed: the office PC — never; a master — only their own entry.
    /// </summary>
    public bool CanChange(AppointmentBlock block) => !_s.Session.IsOfficePc &&
        (!_s.Session.IsLimited || block.Appointment.CreatedById == _s.Session.EmployeeId);

    public async Task LoadAsync()
    {
        // Only the latest read applies: quick day switches do not overwrite each other.
        var read = _dayRead.Next();
        var day = Day;
        // The posts are read through the ordered service: inactive ones are hidden, the sequence is everywhere the same.
        var posts = await _postOrder.OrderedAsync(true);
        var appointments = await _s.Appointments.ListAsync(day.Date, day.Date.AddDays(1));
        // The orders tied to the records, read at once for the blocks.
        var orders = await _s.Appointments.OrdersOfAsync(appointments.Where(a => a.WorkOrderId is not null).Select(a => a.WorkOrderId!.Value));
        var onShift = await _s.Shifts.OnShiftAsync(day);
        var hours = await _hoursService.GetAsync();
        if (!_dayRead.Is(read))
            return; // the day has been shifted while we were waiting
        // Everything is assigned only after the token check, so a stale read never mixes with a
        // newer one.
        _activePosts = posts;
        HasNoPosts = _activePosts.Count == 0;
        _appointments = appointments;
        _orders = orders;
        _onShift = onShift;
        _workingHours = hours;
        // This must come before BuildColumns, which needs the _schedule, grid start and scale it
        // sets.
        LayOutDay(hours, _appointments);

        // The cast line uses full names, and the strip below uses short ones.
        OnShiftText = _onShift.Count == 0 ? "В смене: в графике на этот день никого нет (раздел «График смен»)" : $"В смене: {string.Join(", ", _onShift.Select(e => e.FullName))}";
        // The strip gets the short names.
        SummaryShift = _onShift.Count == 0 ? ". В графике на этот день никого нет" : ". В смене: " + string.Join(", ", _onShift.Select(e => PersonNames.Short(e.FullName)));
        BuildColumns();
        // Only on a new day: a reload of the same day keeps the view where it is.
        if (_shownDay != Day.Date) { _shownDay = Day.Date; DayShown?.Invoke(); }
    }

    private Dictionary<int, AppointmentOrderInfo> _orders = [];

    private void BuildColumns()
    {
        // The change of the entry and the attachment of the order re-load the day: the selection stays on the same record.
        var keep = Selected?.Appointment.Id;
        // The record list stays: the rebuild of the columns must not load the day again.
        var appointments = _appointments;
        var onShift = _onShift;
        if (!ByPerformers)
            Columns = Rows.Keep(Columns, _activePosts.Select(post => Column(post.Name, post, null, false, [.. appointments.Where(a => a.PostId == post.Id)])).ToList());
        else
        {
            // By performers: a column per one on shift, then those with records who are not on shift, then «Без исполнителя».
            List<(int? Id, string Caption)> people = [.. onShift.Select(e => ((int?)e.Id, e.FullName))];
            people.AddRange(appointments.Where(a => a.EmployeeId is int id && onShift.All(e => e.Id != id))
                .GroupBy(a => a.EmployeeId).Select(g => (g.Key, g.First().Employee?.FullName + " — не в смене")));
            // This column is always added, even when empty. Records whose EmployeeId is null match
            // its null Id.
            people.Add((null, "Без исполнителя"));
            Columns = Rows.Keep(Columns, people.Select(p => Column(p.Caption, null, p.Id, true, [.. appointments.Where(a => a.EmployeeId == p.Id)])).ToList());
        }
        // Blocks are new objects after a rebuild, so the selection is found again by id; it is
        // null if the record is gone.
        Selected = Columns.SelectMany(c => c.Blocks).FirstOrDefault(b => b.Appointment.Id == keep);
        // The summary: how many records, the clashes and the load of the posts.
        var overlaps = Columns.SelectMany(c => c.Blocks).Count(b => b.HasOverlap);
        var day = _schedule;
        // A day off gives 0, which leaves the overall load null.
        var span = day is { IsWorking: true } ? (day.Close - day.Open).TotalMinutes : 0; // the length of the working day: the denominator of the load
        var postCount = ByPerformers ? 0 : _activePosts.Count;
        // How busy the posts are in the whole: the time of all the records that stood at a post, out of the number
        // of posts times the day.
        double booked = postCount == 0 ? 0 : appointments.Where(a => _activePosts.Any(p => p.Id == a.PostId)).Sum(BookedMinutes);
        // Example: 2 posts on a 09:00–18:00 day (540 min) with 540 booked minutes give
        // 540·100/(540·2) = 50 %. The performer view has no post count, so no load is shown.
        double? load = postCount > 0 && span > 0 ? Math.Round(booked * 100 / (span * postCount)) : null;
        Summary = (appointments.Count == 0 ? "Записей нет." : $"Записей: {appointments.Count}.")
            + (overlaps == 0 ? "" : $" Пересекаются: {overlaps}.") + (load is { } z ? $" Загрузка постов: {z} %." : "");
        SummaryCount = appointments.Count == 0 ? "" : appointments.Count.ToString();
        SummaryWord = appointments.Count == 0 ? "Записей нет" : RuWords.Plural(appointments.Count, " запись", " записи", " записей");
        // With no records both the lead and the load are empty, so the strip adds nothing.
        SummaryLoadLead = load is null || appointments.Count == 0 ? "" : ", загрузка постов ";
        SummaryLoad = load is { } f && appointments.Count > 0 ? $"{f} %" : "";
        SummaryOverlap = overlaps == 0 ? "" : $", пересекаются: {overlaps}";
    }

    private CalendarColumn Column(string title, Post? post, int? employeeId, bool isPerformer, List<Appointment> records)
    {
        var day = _schedule; // the working minutes of the day: the load of the column
        // Clashing records can push this past 100: 600 booked minutes on a 480-minute day give 125
        // %. The bar is capped at 100 % of the header width minus 28 px.
        int? load = day is { IsWorking: true } && day.Close > day.Open
            ? (int)Math.Round(records.Sum(BookedMinutes) * 100 / (day.Close - day.Open).TotalMinutes)
            : null;
        // The width of the load bar in the column header, in px, capped at the full width.
        var barWidth = Math.Max(0, ColumnWidth - 28) * Math.Min(100, load ?? 0) / 100;
        return new CalendarColumn(title, post, employeeId, isPerformer, Blocks(records, isPerformer), load, barWidth);
    }

    /// <summary>
    /// The length of the record inside the day (for the load in the column header). We limit the ends: a record
    /// can get out of the day, and it must not add the minutes outside it.
    /// </summary>
    private double BookedMinutes(Appointment a)
    {
        // Example: a record from 22:00 the day before to 02:00 counts 120 minutes on the shown
        // day.
        var s = a.Start > Day.Date ? a.Start : Day.Date;
        var e = a.End < Day.Date.AddDays(1) ? a.End : Day.Date.AddDays(1);
        return Math.Max(0, (e - s).TotalMinutes);
    }

    private void LayOutDay(WorkingHours hours, List<Appointment> appointments)
    {
        // The hours of the shown day; at a day off — the widest hours of the week, shaded as closed.
        var day = hours.For(Day);
        _schedule = day;
        TimeSpan open, close;
        if (day.IsWorking)
        {
            (open, close) = (day.Open, day.Close);
        }
        else
            (open, close) = hours.Widest();
        var dayLength = TimeSpan.FromDays(1); // a record is clamped to the shown day
        // The grid spans the working hours and all the records of the day, rounded to whole hours.
        var first = appointments.Select(a => Clamp(a.Start - Day.Date, dayLength)).Append(open).Min();
        var last = appointments.Select(a => Clamp(a.End - Day.Date, dayLength)).Append(close).Max();
        _gridStart = TimeSpan.FromHours(Math.Floor(first.TotalHours));
        _gridEnd = TimeSpan.FromHours(Math.Ceiling(last.TotalHours));
        _open = open;
        FitScale();
        DayOffNote = day.IsWorking ? null : "выходной"; // the note for a day off
        CanvasHeight = Y(_gridEnd);
        // One mark more than whole hours, so the grid end gets a label. A 07:00–20:00 grid has 14
        // hour marks (07–20) and 13 half marks (07:30–19:30).
        Hours = [.. Enumerable.Range((int)_gridStart.TotalHours, (int)(_gridEnd - _gridStart).TotalHours + 1)
            .Select(h => new HourMark($"{h:00}:00", Y(TimeSpan.FromHours(h))))];
        HalfHours = [.. Enumerable.Range((int)_gridStart.TotalHours, (int)(_gridEnd - _gridStart).TotalHours)
            .Select(h => new HourMark($"{h:00}:30", Y(TimeSpan.FromHours(h + 0.5))))];
        // A day off shades the whole canvas. A working day shades before opening and after
        // closing, and zero-height bands are dropped.
        Closed = !day.IsWorking
            ? [new OffHours(0, CanvasHeight)]
            : new[] { new OffHours(0, Y(open)), new OffHours(Y(close), CanvasHeight - Y(close)) }
                .Where(o => o.Height > 0).ToList();
        HoursText = day.IsWorking ? $"работаем {WorkingHours.Format(open)}–{WorkingHours.Format(close)}" : "выходной — записать всё равно можно";
        UpdateNow();
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan max) => value < TimeSpan.Zero ? TimeSpan.Zero : (value > max ? max : value);
    /// <summary>The offset from the top of the grid, px.</summary>
    private double Y(TimeSpan timeOfDay) => (timeOfDay - _gridStart).TotalMinutes * PixelsPerMinute;
    /// <summary>
    /// Rounds to the nearest 15 min: 40 px at 1.5 px/min is 26.7 min, which becomes 30. TimeAt
    /// below truncates instead.
    /// </summary>
    public int SnapMinutes(double pixels) => (int)Math.Round(pixels / PixelsPerMinute / Step) * Step;

    /// <summary>Record blocks: the place on the grid, the clashes, the second line and the tied order.</summary>
    private List<AppointmentBlock> Blocks(List<Appointment> records, bool byPerformers)
    {
        // Slots are index-aligned with records: slot i belongs to records[i], and OverlapsWith
        // holds indexes into records.
        var slots = AppointmentLayout.Arrange(records.Select(a => (a.Start, a.End)).ToList()); // clashing records share the width in lanes
        var now = _s.Clock.Now;
        return records.Select((a, i) =>
        {
            var slot = slots[i];
            var laneWidth = BlocksWidth / slot.Lanes;
            // The edges of a record that runs over into another day are clamped to the grid.
            var top = Y(Clamp(a.Start - Day.Date, _gridEnd));
            var bottom = Y(Clamp(a.End - Day.Date, _gridEnd));
            var overlap = slot.OverlapsWith.Count == 0 ? null
                : "Пересекается с записью: " + string.Join("; ", slot.OverlapsWith.Select(j => $"{records[j].Start:HH:mm}–{records[j].End:HH:mm} {records[j].Client?.Name ?? records[j].ClientName}"));
            // The second line: by posts — who does the work, by performers — the post.
            var person = byPerformers ? a.Post?.Name : (a.Employee?.FullName is { } who ? PersonNames.Short(who) : null);
            // The 1 px offset and 3 px trim leave a gap between adjoining blocks, and a block is
            // at least 20 px high. Lanes start 6 px in, and with several lanes each loses 4 px. A
            // block is past when it ends at or before now.
            return new AppointmentBlock(a, Math.Max(0, top) + 1, Math.Max(20, bottom - Math.Max(0, top) - 3), 6 + slot.Lane * laneWidth,
                laneWidth - (slot.Lanes > 1 ? 4 : 0), overlap, person, a.WorkOrderId is int id ? _orders.GetValueOrDefault(id) : null, a.End <= now);
        }).ToList();
    }

    /// <summary>The position on the grid → the time of the day, by the step.</summary>
    public DateTime TimeAt(double y)
    {
        // Truncates down to the step: y = 40 at 1.5 px/min is 26 min, which becomes 15. A negative
        // y gives the grid start.
        var minutes = Math.Max(0, (int)(y / PixelsPerMinute) / Step * Step);
        return Day.Date + _gridStart + TimeSpan.FromMinutes(minutes);
    }

    private async void Reload() => await LoadAsync();
    [RelayCommand] private void PreviousDay() => Day = Day.AddDays(-1);
    [RelayCommand] private void NextDay() => Day = Day.AddDays(1);

    [RelayCommand]
    private void Today()
    {
        // Day is compared with today's date, so setting it again would not raise a change; only
        // the scroll is requested.
        if (Day == _s.Clock.Now.Date)
            DayShown?.Invoke(); // already today: we only shift the view to the working hours
        else
            Day = _s.Clock.Now.Date;
    }

    [RelayCommand]
    private async Task New()
    {
        Post? post = _activePosts.FirstOrDefault();
        if (post is null)
        {
            Dialogs.Warning("Сначала заведите посты: Настройки → Запись.");
            return;
        }
        await OpenEditorAsync(null, post, Day.Date + _open, Pending?.Prefill);
    }

    public async Task NewAtAsync(CalendarColumn column, double y)
    {
        Post? post = column.Post ?? _activePosts.FirstOrDefault();
        if (post is null)
        {
            Dialogs.Warning("Сначала заведите посты: Настройки → Запись.");
            return;
        }
        var prefill = Pending?.Prefill;
        // A performer's column: the new record goes to that performer.
        if (column.IsPerformer)
            prefill = prefill is not null
                ? prefill with { EmployeeId = column.EmployeeId }
                : new AppointmentPrefill(null, null, null, null, column.EmployeeId, null);
        await OpenEditorAsync(null, post, TimeAt(y), prefill);
    }

    public async Task EditAsync(AppointmentBlock block)
    {
        Selected = block;
        await OpenEditorAsync(block.Appointment, block.Appointment.Post, block.Appointment.Start);
    }

    /// <summary>
    /// Moving and resizing the record by the drag: a new post or performer, a new start, the length of the work,
    /// the day (the calendar follows the record to its new day).
    /// </summary>
    public async Task MoveAsync(AppointmentBlock block, CalendarColumn target, int minutesShift, int newMinutes, int daysShift = 0)
    {
        var app = block.Appointment;
        var start = app.Start.AddMinutes(minutesShift).AddDays(daysShift);
        // A post column changes only the post and a performer column only the executor; the other
        // is kept from the record.
        var postId = target.Post?.Id ?? app.PostId;
        var executor = target.IsPerformer ? target.EmployeeId : app.EmployeeId;
        // Nothing has changed — nothing to save.
        if (start == app.Start && newMinutes == app.DurationMinutes && postId == app.PostId && executor == app.EmployeeId)
            return;
        try
        {
            // The length is never saved below one step (15 min).
            await _s.Appointments.MoveAsync(app.Id, postId, start, Math.Max(Step, newMinutes), executor);
        }
        catch (ServiceException ex)
        {
            // The move is refused: we say why, and the reload puts the record back.
            Dialogs.Warning(ex.Message);
        }
        if (daysShift != 0)
        {
            // Quiet, so the awaited load below is the only one.
            _quietDayChange = true;
            Day = Day.AddDays(daysShift);
            _quietDayChange = false;
        }
        await LoadAsync();
        Selected = Columns.SelectMany(c => c.Blocks).FirstOrDefault(b => b.Appointment.Id == app.Id);
    }

    [RelayCommand]
    private async Task Edit()
    {
        if (Selected is null) { Dialogs.Warning("Выберите запись (щелчок по ней)."); return; }
        await EditAsync(Selected);
    }

    [RelayCommand]
    private async Task Cancel()
    {
        if (Selected is null) { Dialogs.Warning("Выберите запись (щелчок по ней)."); return; }
        if (!Dialogs.Confirm($"Отменить запись {Selected.TimeText} ({Selected.ClientText})?", false))
            return;
        await _s.Appointments.CancelAsync(Selected.Appointment.Id);
        await LoadAsync();
    }

    /// <summary>
    /// The record turns into an order (or shows the one already tied to it).
    /// The order is kept on the record and opens with the same click afterwards; if the record is
    /// not tied to a client yet — we offer to add it from the phone and the car.
    /// </summary>
    [RelayCommand]
    private async Task CreateOrder()
    {
        if (Selected is null) { Dialogs.Warning("Выберите запись (щелчок по ней)."); return; }
        var app = Selected.Appointment;
        // An order needs a client. If tying one is cancelled, the record stays untouched.
        if (app.WorkOrderId is null && app.ClientId is null)
        {
            if (await AddWalkInClientAsync(app) is not { } tied)
                return; // cancelled — nothing changes
            app = tied;
        }
        var orderId = app.WorkOrderId;
        if (orderId is null)
        {
            // The client may already have an open order on this car: we suggest going to it instead of a new one.
            var existing = await ExistingOrderAsync(app);
            if (existing is null)
                return; // cancelled
            // 0 means start a new order; a positive number is an existing order that gets linked.
            if (existing > 0)
            {
                await _s.Appointments.LinkOrderAsync(app.Id, existing.Value);
                orderId = existing;
            }
        }

        // Creates an order only if neither the record nor the choice gave one.
        orderId ??= (await _s.Appointments.CreateOrderAsync(app.Id, _s.Clock.Now)).Id;
        await OrderPages.OpenAsync(_s, orderId);
    }

    /// <summary>
    /// An open order of the record's client (on its car, if there is one). Null — cancel. The number of the chosen open order, or
    /// 0 — we start a new one (for a record with no client — that is also 0).
    /// </summary>
    private async Task<int?> ExistingOrderAsync(Appointment appointment)
    {
        if (appointment.ClientId is null)
            return 0;
        var open = await _s.Orders.OpenForAsync(appointment.ClientId.Value, appointment.CarId);
        if (open.Count == 0)
            return 0;
        var order = open[0].Order;
        // Only the first open order is offered; the rest are only counted. Button 0 links it, 1
        // starts a new one, and any other result, such as a closed window, cancels.
        var choice = Dialogs.Choose(
            $"{(appointment.CarId is null ? "У этого клиента" : "По этому автомобилю")} уже есть наряд в работе: № {order.Id} от {order.Date:dd.MM.yyyy} на {Money.FormatRub(order.Total)}"
            + (open.Count > 1 ? $" (и ещё {open.Count - 1})" : "") + ".\n\nПерейти к нему или всё-таки открыть новый наряд?",
            [$"Перейти к наряду № {order.Id}", "Создать новый", "Отмена"]);
        return choice switch
        {
            0 => order.Id,
            1 => 0,
            _ => null
        };
    }

    /// <summary>
    /// The record is written with no client (ClientId is empty): we offer to add the client from the phone and the car
    /// of the record, so that nothing has to be typed again.
    /// </summary>
    private async Task<Appointment?> AddWalkInClientAsync(Appointment appointment)
    {
        // The phone may already be there (they called twice): the same client, not a second card of the same client.
        var known = await _s.Clients.FindByPhoneAsync(0, [appointment.Phone]);
        if (known.Count > 0)
        {
            var who = known is [{ } one] ? $": {one.Name}{await CarsInBracketsAsync(one)}" : " у нескольких клиентов: " + string.Join(", ", known.Select(c => c.Name));
            var answer = Dialogs.Choose($"Клиент «{appointment.ClientName}» записан со слов, но телефон {appointment.Phone} уже есть в базе{who}.\n\n"
                + (known.Count == 1 ? "Это тот же клиент?" : "Выбрать одного из них?"),
                [known.Count == 1 ? "Да, тот же клиент" : "Выбрать…", "Нет, завести нового", "Отмена"]);
            // 0 ties to a known client, 1 falls through to creating a new one, and anything else
            // cancels.
            if (answer == 0)
                return await TieToKnownClientAsync(appointment, known);
            if (answer != 1)
                return null;
        }
        else if (!Dialogs.Confirm($"Клиент «{appointment.ClientName}» записан со слов — в базе клиентов его ещё нет.\n\n"
            + $"Завести клиента сейчас? Имя и телефон перенесутся из записи{(string.IsNullOrWhiteSpace(appointment.CarText) ? ", затем добавьте автомобиль." : ", автомобиль — тоже (" + appointment.CarText + "): проверьте карточки и сохраните.")}\n\n"
            + $"Если клиент уже есть в базе — нажмите «Нет» и выберите его в записи: Изменить → Выбрать…", false))
        {
            return null;
        }
        // ToldNewPhone is set only when the phone already belongs to someone and a new client was
        // still chosen.
        var editor = new ClientEditorViewModel(_s.Clients, null) { Name = appointment.ClientName ?? "", Phone = appointment.Phone, ToldNewPhone = known.Count > 0 ? appointment.Phone : null };
        if (!EditDialog.Open(editor) || editor.Saved is not { } client)
            return null; // cancelled — the record stays with no tied client
        // The car card comes right after, filled from the car text of the record.
        var carEditor = await CarEditorViewModel.CreateAsync(_s.Cars, _s.Catalog, client, null);
        await carEditor.PrefillAsync(appointment.CarText);
        EditDialog.Open(carEditor);
        // The car card's result is not checked; the record gets the client's first car, or no car
        // if there is none.
        var carId = (await _s.Clients.GetCarsAsync(client.Id)).FirstOrDefault()?.Id;
        return await TieAsync(appointment, client.Id, carId);
    }

    // The cars in brackets — for the choice: the operator sees whose phone it is.
    private async Task<string> CarsInBracketsAsync(Client client)
    {
        var cars = await _s.Clients.GetCarsAsync(client.Id);
        return cars.Count == 0 ? "" : $" ({string.Join(", ", cars.Select(c => c.Title))})";
    }

    /// <summary>
    /// The client is there: the record is tied to him. The car is the picked one, or found in his cars by the record's
    /// car text; an unknown car is offered in the car card; a client with a single car gets that one.
    /// </summary>
    private async Task<Appointment?> TieToKnownClientAsync(Appointment appointment, List<Client> known)
    {
        // The picker may return the client together with his car.
        int? foundCar = null;
        Client client;
        if (known is [{ } one])
            client = one;
        else if (await ClientSelectViewModel.PickWithCarAsync(_s.Clients, appointment.Phone) is (var picked, var pickedCar))
        {
            client = picked;
            foundCar = pickedCar;
        }
        else
            return null; // cancelled
        var cars = await _s.Clients.GetCarsAsync(client.Id);
        // With foundCar null this match finds nothing, and the search goes on by the record's
        // text.
        var car = cars.FirstOrDefault(c => c.Id == foundCar)
            // The text of the record names the car: we look for it among the client's cars.
            ?? CarTextParser.Find(cars, await _s.Catalog.GuessAsync(appointment.CarText));
        if (car is null && !string.IsNullOrWhiteSpace(appointment.CarText))
        {
            // An unknown car — we add it from the record's text; the new one is the car that was not there before.
            var carEditor = await CarEditorViewModel.CreateAsync(_s.Cars, _s.Catalog, client, null);
            await carEditor.PrefillAsync(appointment.CarText);
            if (EditDialog.Open(carEditor))
                car = (await _s.Clients.GetCarsAsync(client.Id)).FirstOrDefault(c => cars.All(old => old.Id != c.Id));
        }
        else if (car is null && cars.Count == 1)
            car = cars[0];
        return await TieAsync(appointment, client.Id, car?.Id);
    }

    // The record is saved again with the client and the car, the rest as it was.
    private Task<Appointment> TieAsync(Appointment appointment, int clientId, int? carId) =>
        _s.Appointments.SaveAsync(new AppointmentData(appointment.Id, appointment.PostId, appointment.Start, appointment.DurationMinutes,
            clientId, carId, ClientName: null, Phone: null, CarText: null, Reason: appointment.Reason, EmployeeId: appointment.EmployeeId) { Version = appointment.Version });

    private async Task OpenEditorAsync(Appointment? appointment, Post post, DateTime start, AppointmentPrefill? prefill = null)
    {
        // The office PC does not create records.
        if (appointment is null && _s.Session.IsOfficePc)
            return;
        var editor = await AppointmentEditorViewModel.CreateAsync(_s, await _posts.ListAsync(), appointment, post, start, prefill);
        if (EditDialog.Open(editor))
        {
            // The waiting booking is written: the strip is removed.
            if (appointment is null && Pending is not null && editor.Saved is not null)
                Pending = null;
            await LoadAsync();
            if (editor.Saved is { } saved)
                Selected = Columns.SelectMany(c => c.Blocks)
                    .FirstOrDefault(b => b.Appointment.Id == saved.Id);
        }
        else if (editor.Error is not null)
            await LoadAsync();
    }
}
