/*
 * Shows one small window per incoming call, keyed by call id, and keeps it in step with later
 * events for that call. Report is the entry point: the first Ringing event for a signed-in user
 * starts the caller and car history lookups, and events arriving meanwhile only overwrite the
 * pending entry in Opening. When the lookups finish, Fill builds the content, the window is
 * registered in Shown and displayed, and then Update applies the newest stored event. Update
 * drives the status text, the talk clock and the close timer, while Place stacks a new window
 * above those already loaded.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Phone.Contracts;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using VelvoRix.Services.Orders;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VelvoRix.App.Views;

/// <summary>Окно входящего вызова из приёмки: кто звонит, открытые наряды и запись, и кнопки действий прямо в окне, без открытия основного.</summary>
public partial class IncomingCallToast : Window
{
    /// <summary>
    /// Open windows by call id. The Closed handler removes the entry, so after closing only a fresh
    /// Ringing event can open a window for that id again.
    /// </summary>
    private static readonly Dictionary<string, IncomingCallToast> Shown = [];
    /// <summary>Сколько окно висит после окончания звонка: убрать сразу нельзя — приёмщик мог не успеть на него посмотреть.</summary>
    private static readonly TimeSpan StayAfterCall = TimeSpan.FromMinutes(1);
    /// <summary>Звонки, чей клиент ещё ищется в базе: сюда пишется последнее событие по каждому, окно покажет его, когда откроется.</summary>
    private static readonly Dictionary<string, CallDto> Opening = [];

    /// <summary>
    /// Started only when the call ends; its single tick closes the window.
    /// </summary>
    private readonly DispatcherTimer _closing = new() { Interval = StayAfterCall };
    /// <summary>
    /// Runs only while the call is in progress and refreshes the elapsed time since _talkSince.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime _talkSince;

    private IncomingCallToast()
    {
        InitializeComponent();
        _closing.Tick += (_, _) => Close();
        _clock.Tick += (_, _) => State.Text = "Разговор · " + Talk(DateTime.Now - _talkSince);
        // Both timers are stopped on close so that neither ticks against a closed window.
        Closed += (_, _) =>
        {
            _closing.Stop();
            _clock.Stop();
        };
    }

    /// <summary>Звонок из приёмки дошёл до телефона.</summary>
    public static async void Report(PhoneCall call, CallDto dto)
    {
        // Outgoing calls never get a window.
        if (!dto.Incoming) return;

        if (Shown.TryGetValue(dto.Id, out var open))
        {
            open.Update(dto);
            return;
        }
        // Клиент ищется в базе: пока это идёт, запоминается только последнее событие по звонку.
        if (Opening.ContainsKey(dto.Id))
        {
            Opening[dto.Id] = dto;
            return;
        }

        var session = App.Services.GetRequiredService<UserSession>();
        // An event that first arrives in any state other than Ringing, or while no user is signed
        // in, is dropped.
        if (dto.State != CallState.Ringing || !session.IsSignedIn) return;

        // The id is recorded before the await, so events arriving during the lookup land in
        // Opening instead of starting a second lookup.
        Opening[dto.Id] = dto;
        CallerInfo info;
        try
        {
            info = await App.Services.GetRequiredService<CallLogService>().CallerAsync(dto.Number);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The caller of an incoming call was not found");
            // Removing the pending entry lets a later Ringing event for the same id retry; no
            // window appears for this one.
            Opening.Remove(dto.Id);
            return;
        }
        // No try is needed here because HistoryHintsAsync catches its own errors and returns the
        // hints collected so far.
        var hints = await HistoryHintsAsync(info);

        // This can be newer than dto if events arrived during the awaits.
        var last = Opening[dto.Id];
        Opening.Remove(dto.Id);

        var toast = new IncomingCallToast();
        toast.Fill(info, session.IsLimited, hints);
        Shown[dto.Id] = toast;
        toast.Closed += (_, _) => Shown.Remove(dto.Id);
        // Placement waits for Loaded because it needs the measured ActualWidth and ActualHeight.
        toast.Loaded += (_, _) => toast.Place();
        toast.Show();
        toast.Update(last); // пока клиент искался в базе, участники уже могли снять трубку или положить
    }

    /// <summary>Подсказки из истории обслуживания машин звонящего: по одной на машину, не больше двух.</summary>
    private static async Task<List<string>> HistoryHintsAsync(CallerInfo info)
    {
        var hints = new List<string>();
        // With no car ids the list stays empty.
        if (info.CarIds is not { Count: > 0 } ids) return hints;
        try
        {
            var history = App.Services.GetRequiredService<CarHistoryService>();
            for (var i = 0; i < Math.Min(2, ids.Count); i++)
            {
                // The car name is prefixed only when there is more than one id and a name exists
                // at that index; with two ids and Cars holding one name, the second hint goes in
                // without a prefix.
                var hint = (await history.ForCarAsync(ids[i])).Hint();
                if (hint != null)
                    hints.Add(ids.Count > 1 && i < info.Cars.Count ? info.Cars[i] + ": " + hint : hint);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The history of the caller's car was not counted");
        }
        return hints;
    }

    private void Fill(CallerInfo info, bool limited, IReadOnlyList<string> hints)
    {
        // Known client: name, up to two cars, hints, up to two open orders and the client actions.
        if (info.Client is { } client)
        {
            Caller.Text = client.Name;
            Number.Text = info.Number;
            foreach (var car in info.Cars.Take(2))
                Line(car);
            // Что с машиной делали раньше — из истории обслуживания.
            foreach (var hint in hints)
                Line("По истории — " + hint, "WarningTextBrush");
            foreach (var item in info.OpenOrders.Take(2))
            {
                // For example, Total 5000 and PaidTotal 3000 give a due of 2000, shown as a debt
                // in ErrorBrush; zero or less reads as paid.
                var due = item.Order.Total - item.Order.PaidTotal;
                Line($"Наряд № {item.Order.Id} в работе" + (due > 0 ? " — долг " + Money.FormatRub(due) : " — оплачен"), due > 0 ? "ErrorBrush" : null);
            }
            // With five open orders, two are listed and this line reports 3 more.
            if (info.OpenOrders.Count > 2)
                Line($"и ещё нарядов в работе: {info.OpenOrders.Count - 2}");

            // Ограниченной роли карточка клиента не предлагается.
            if (!limited)
                Action("Карточка клиента", () => CallActions.OpenClient(client.Id));
            var order = info.OpenOrders.FirstOrDefault();
            if (order != null)
                Action($"Открыть наряд № {order.Order.Id}", () => CallActions.OpenOrderAsync(order.Order.Id));
            Action("Записать на ремонт", () => CallActions.BookFromCallAsync(client, null));
        }
        else
        {
            // A hidden number gets no action buttons, only the close control.
            Caller.Text = info.Hidden ? "Номер скрыт" : info.Number;
            Number.Text = info.Hidden ? "" : "Нет в базе";
            if (!info.Hidden)
            {
                if (!limited)
                    Action("Новый клиент…", () => CallActions.NewClient(info.Number));
                Action("Записать на ремонт", () => CallActions.BookFromCallAsync(null, info.Number));
            }
        }

        // Today's appointments are listed for known and unknown callers alike.
        foreach (var appointment in info.Today.Take(2))
            Line($"Запись сегодня в {appointment.Start:HH:mm}" + (appointment.Post is { } post ? " — " + post.Name : "")
                + (string.IsNullOrWhiteSpace(appointment.Reason) ? "" : " · " + appointment.Reason));

        // The number line collapses when empty, which happens for a hidden number.
        Number.Visibility = string.IsNullOrEmpty(Number.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Line(string text, string? brush = null)
    {
        var block = new System.Windows.Controls.TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // A resource reference keeps the colour tied to the theme key rather than a fixed brush.
        if (brush != null)
            block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brush);
        Details.Children.Add(block);
    }

    /// <summary>Кнопка окна. Первая становится главной, остальные — обычные.</summary>
    private void Action(string caption, Action action)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = caption,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 6),
        };
        // Order of Action calls in Fill decides the accent button: for a known client with a full
        // role it is the client card.
        if (Actions.Children.Count == 0)
            button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        button.Click += (_, _) =>
        {
            // The toast closes first, then the action runs.
            Close();
            action();
        };
        Actions.Children.Add(button);
    }

    private void Update(CallDto dto)
    {
        switch (dto.State)
        {
            case CallState.Ringing:
                State.Text = "Звонит на телефон приёмки…";
                break;
            case CallState.Talking:
                // Each Talking event restarts the count from now.
                _talkSince = DateTime.Now;
                State.Text = "Разговор";
                _clock.Start();
                break;
            // Any other state is treated as the end of the call.
            default:
                _clock.Stop();
                // For example, Seconds 125 gives "2:05".
                State.Text = dto.Answered ? "Звонок завершён · " + Talk(TimeSpan.FromSeconds(dto.Seconds)) : "Пропущенный звонок";
                if (!dto.Answered) // заметный вид только у пропущенного — значит, позвонить обратно
                    State.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorBrush");
                _closing.Start();
                break;
        }
    }

    /// <summary>
    /// Minutes are not folded into hours: 3725 seconds gives "62:05".
    /// </summary>
    private static string Talk(TimeSpan time) => $"{(int)time.TotalMinutes}:{time.Seconds:00}";

    /// <summary>В правом нижнем углу рабочей области.</summary>
    private void Place()
    {
        // For example, two loaded windows of 120 px each make above 260, so Top is 16 + 260 px
        // above the bottom edge plus this window's height.
        var area = SystemParameters.WorkArea;
        // Уже открытые окна остаются на месте, новое встаёт над ними.
        var above = Shown.Values.Where(t => t != this && t.IsLoaded).Sum(t => t.ActualHeight + 10);
        Left = area.Right - ActualWidth - 16;
        Top = area.Bottom - ActualHeight - 16 - above;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>Окно не остаётся выключенным: если его выключил чужой модальный диалог, оно включается снова.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        // The hook can be attached only here, once the window handle exists.
        base.OnSourceInitialized(e);
        (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)
            ?.AddHook(StayEnabled);
    }

    private const int WmEnable = 0x000A;
    /// <summary>Выключенное окно включается снова при ближайшей обработке ввода.</summary>
    private nint StayEnabled(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_ENABLE with wParam zero means the window is being disabled. Re-enabling is queued at
        // Input priority rather than done inside the message, and handled stays false so default
        // processing continues.
        if (msg == WmEnable && wParam == nint.Zero)
            Dispatcher.BeginInvoke(() => EnableWindow(hwnd, true), System.Windows.Threading.DispatcherPriority.Input);
        return nint.Zero;
    }

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint window, bool enable);
}
