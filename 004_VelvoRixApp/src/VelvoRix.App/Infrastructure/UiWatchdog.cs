using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;

namespace VelvoRix.App.Infrastructure;

/// <summary>UI-thread watchdog.
/// <para>A side thread posts a message to the UI thread every 50 ms. A message
/// that is answered quickly is forgotten. A message that waited
/// <see cref="StallMs"/> or longer is a stall, and it is written into the log:
/// what was running (the delegate of the dispatcher operation), what the window
/// said it was doing, and the number of collections of every generation.
/// <para>Totals are logged every hour and when the run ends, and Ctrl+F12 opens a
/// panel with the stall counts, the frame rate and the latest stalls.</summary>
public static class UiWatchdog
{
    public const int StallMs = 100;
    private const int PingMs = 50;
    private const int LostMs = 1000;

    private static Dispatcher? _dispatcher;
    private static Thread? _thread;
    private static volatile bool _stopping;
    /// <summary>The timestamp at which the pending message was posted; zero when
    /// none is waiting.</summary>
    private static long _askedAt;
    /// <summary>Set when the watchdog thread itself slept too long: the next
    /// answer is not counted.</summary>
    private static volatile bool _ignore;

    /// <summary>The latest operation the UI thread started, and when it began.
    /// Published by a dispatcher hook.</summary>
    private static volatile DispatcherOperation? _innermost;
    private static long _innermostStarted;

    /// <summary>The operation that was running once the pending message had
    /// waited <see cref="StallMs"/>, and when it began.</summary>
    private static volatile DispatcherOperation? _blocking;
    private static long _blockingStarted;

    /// <summary>The collections of all generations at the latest ping.</summary>
    private static readonly int[] GcAtAsk = new int[3];

    // The stats of the run.
    private static int _count;
    private static int _count250;
    private static int _count500;
    private static Stall? _worst;
    private static StatsPanel? _panel;

    /// <summary>What the UI thread is busy with, as the windows report it, and
    /// since when.</summary>
    private static string _activity = "запуск программы";
    private static long _activitySince = Stopwatch.GetTimestamp();

    /// <summary>The latest stalls, the freshest last (for the panel).</summary>
    private static readonly List<Stall> Recent = new();

    public static void Start(Dispatcher dispatcher)
    {
        // A second call is ignored, even with another dispatcher.
        if (_dispatcher != null)
            return;
        _dispatcher = dispatcher;
        dispatcher.Hooks.OperationStarted += (_, e) =>
        {
            // This keeps the list bounded. After a clear, Finished for the dropped operations
            // finds nothing and removes nothing.
            if (Running.Count > 64)
                Running.Clear();
            Running.Add((e.Operation, Stopwatch.GetTimestamp()));
            Publish();
        };
        dispatcher.Hooks.OperationCompleted += (_, e) => Finished(e.Operation);
        dispatcher.Hooks.OperationAborted += (_, e) => Finished(e.Operation);
        Totals.Tick += (_, _) => WriteTotals("in the last hours");
        Totals.Start();
        _thread = new Thread(Watch) { IsBackground = true, Name = "VelvoRix UI watchdog" };
        _thread.Start();
    }

    public static void Stop()
    {
        // The thread is not joined. It leaves its loop at the next check, within about one ping.
        _stopping = true;
        Totals.Stop();
        WriteTotals("this run");
    }

    /// <summary>A window's own note of which long work the UI thread is doing.</summary>
    public static void Note(string activity)
    {
        _activity = activity;
        // The seconds shown for the activity in a stall are counted from this moment.
        _activitySince = Stopwatch.GetTimestamp();
    }

    /// <summary>Posts a message and waits for the UI thread to answer it. While a
    /// message is still pending, no new one is posted; once it has waited
    /// <see cref="StallMs"/>, the operation running at that moment is remembered.</summary>
    private static void Watch()
    {
        var previous = Stopwatch.GetTimestamp();
        while (!_stopping)
        {
            Thread.Sleep(PingMs);
            var now = Stopwatch.GetTimestamp();
            // For example, a sleep of 50 ms that returns after 1.5 s means the thread was held up
            // itself. The next answer's wait is then not counted as a UI stall.
            if (Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds > LostMs)
                _ignore = true;                 // the watchdog thread itself was not running
            previous = now;
            var askedAt = Interlocked.Read(ref _askedAt);
            if (askedAt != 0)
            {
                // Only the first operation seen once the message has waited StallMs is kept. Later
                // samples in the same wait do not replace it until Answer clears it.
                if (_blocking == null
                    && Stopwatch.GetElapsedTime(askedAt, now).TotalMilliseconds >= StallMs)
                {
                    var top = _innermost;
                    if (top != null)
                    {
                        // The start time is written before the volatile _blocking, so when Answer
                        // sees the operation it also sees that operation's start.
                        _blockingStarted = Interlocked.Read(ref _innermostStarted);
                        _blocking = top;
                    }
                }
                // While a message is pending, nothing new is posted, so at most one message is
                // ever in flight.
                continue;
            }
            var dispatcher = _dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                continue;
            for (var i = 0; i < GcAtAsk.Length; i++)
                GcAtAsk[i] = GC.CollectionCount(i);
            // The timestamp is stored before the message is posted, so Answer can never run before
            // it is set. Answer swaps it back to zero, and zero is what allows the next post.
            Interlocked.Exchange(ref _askedAt, Stopwatch.GetTimestamp());
            try
            {
                // Send is the highest priority, so the message runs ahead of any queued work. Its
                // delay therefore measures the operation running now, not the length of the queue.
                dispatcher.BeginInvoke(DispatcherPriority.Send, Answer);
            }
            catch (Exception)
            {
                break;                          // the dispatcher is gone
            }
        }
    }

    /// <summary>The operations the dispatcher has started and not yet completed
    /// or aborted, with the moment each started.</summary>
    private static readonly List<(DispatcherOperation Operation, long Started)> Running = new();

    private static void Finished(DispatcherOperation operation)
    {
        for (var i = Running.Count - 1; i >= 0; i--)
            if (ReferenceEquals(Running[i].Operation, operation))
            {
                Running.RemoveAt(i);
                break;
            }
        Publish();
    }

    private static void Publish()
    {
        if (Running.Count == 0)
        {
            _innermost = null;
            return;
        }
        // The latest started operation is the one running now.
        var top = Running[^1];
        // The start is written before the volatile _innermost, so the watchdog thread never pairs
        // an operation with an older start.
        Interlocked.Exchange(ref _innermostStarted, top.Started);
        _innermost = top.Operation;
    }

    private static readonly Action Answer = () =>
    {
        var askedAt = Interlocked.Exchange(ref _askedAt, 0);
        // An answer with no pending timestamp yields 0 ms and is dropped below as shorter than
        // StallMs.
        var ms = askedAt == 0 ? 0 : Stopwatch.GetElapsedTime(askedAt).TotalMilliseconds;
        var blocking = _blocking;
        var blockingStarted = _blockingStarted;
        _blocking = null;
        // _askedAt and _blocking are already cleared above, so the skipped answer still leaves the
        // state ready for the next ping.
        if (_ignore)
        {
            _ignore = false;                    // the delay came from the watchdog thread, not the UI thread
            return;
        }
        if (ms < StallMs)
            return;
        // An operation that had been running for two seconds or more before the
        // message was posted is not taken as its cause.
        var operation = blocking != null
            && Stopwatch.GetElapsedTime(blockingStarted, askedAt).TotalMilliseconds < 2000
                ? Describe(blocking) : "сообщение окна (ввод, таймер или перерисовка)";
        // These are the collections made while the message waited. For example, "2/0/0" means two
        // generation-0 collections. A generation-2 collection also raises the generation-0 and
        // generation-1 counts.
        var gc = $"{GC.CollectionCount(0) - GcAtAsk[0]}/{GC.CollectionCount(1) - GcAtAsk[1]}/{GC.CollectionCount(2) - GcAtAsk[2]}";
        Record(new Stall(DateTime.Now, (int)ms, operation,
            $"{_activity} ({Stopwatch.GetElapsedTime(_activitySince).TotalSeconds:0.0} с)", gc));
    };

    /// <summary>The private fields of an operation holding its delegate and its
    /// argument.</summary>
    private static readonly FieldInfo? MethodField =
        typeof(DispatcherOperation).GetField("_method", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo? ArgsField =
        typeof(DispatcherOperation).GetField("_args", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>Names the async method behind a continuation: when the delegate's
    /// target is generic over a compiler-generated state machine, returns its
    /// declaring type and method name.</summary>
    private static string? AsyncMethod(object? state)
    {
        var target = (state as Delegate)?.Target;
        // The loop body runs at most once, because the step sets type to null. The continue is
        // just an early exit.
        for (var type = target?.GetType(); type != null; type = null)
        {
            if (!type.IsGenericType)
                continue;
            foreach (var argument in type.GetGenericArguments())
            {
                if (argument.Name.StartsWith('<'))
                {
                    // For example, an argument named "<Load>d__3" gives an end of 5 and the name
                    // "Load". The check end > 1 rejects an empty name.
                    var end = argument.Name.IndexOf('>');
                    if (end > 1 && argument.DeclaringType != null)
                        return $"{argument.DeclaringType.Name}.{argument.Name[1..end]}";
                }
            }
        }
        return null;
    }

    /// <summary>Describes the operation that kept the UI thread: layout and
    /// rendering, an async continuation, or the delegate's type and method with
    /// the priority.</summary>
    private static string Describe(DispatcherOperation operation)
    {
        string? name = null;
        string? method = null;
        try
        {
            // Either field may be missing, and then its value stays null. Any failure leaves both
            // names null, and the description falls back to the priority alone.
            if (MethodField?.GetValue(operation) is Delegate action)
                name = $"{action.Method.DeclaringType?.FullName}.{action.Method.Name}";
            method = AsyncMethod(ArgsField?.GetValue(operation));
        }
        catch (Exception)
        {
        }
        var priority = operation.Priority;
        // && binds tighter than ||, so Render priority counts as layout only when no async method
        // was found.
        if (name?.Contains("RenderMessage") == true || name?.Contains("LayoutManager") == true
            || priority == DispatcherPriority.Render && method == null)
            return "раскладка и отрисовка";
        if (method != null)
            return $"продолжение {method}";
        if (name != null && name.Contains("System.Threading.Tasks"))
            return $"продолжение async-метода ({priority})";
        // For example, "A.B.Views.Load" becomes "Views.Load".
        var shortName = name == null ? null : string.Join('.', name.Split('.').TakeLast(2));
        return shortName == null ? priority.ToString() : $"{shortName} ({priority})";
    }

    /// <summary>Logs a stall and adds it to the session's tallies (and the panel).</summary>
    private static void Record(Stall stall)
    {
        Log.Information(
            "UI stall {Ms} ms: {What}; {Activity}; GC {Gc}",
            stall.Ms, stall.What, stall.Activity, stall.Gc);
        _count++;
        // A 600 ms stall is counted in all three totals.
        if (stall.Ms >= 250)
            _count250++;
        if (stall.Ms >= 500)
            _count500++;
        if (_worst == null || stall.Ms > _worst.Ms)
            _worst = stall;
        Recent.Add(stall);
        // Only the last 8 stalls are kept, dropping the oldest.
        if (Recent.Count > 8)
            Recent.RemoveAt(0);
        // Record runs inside Answer on the UI thread, so the panel can be updated directly.
        _panel?.Show();
    }

    /// <summary>Logs the stall counts and the worst stall.</summary>
    private static void WriteTotals(string when)
    {
        // A run without stalls writes no totals line.
        if (_count == 0)
            return;
        Log.Information(
            "UI stalls {When}: {Count} of {Min} ms and more, {Count250} of 250 ms and more, {Count500} of 500 ms and more; the worst {Worst} ms: {What}; {Activity}",
            when, _count, StallMs, _count250, _count500, _worst?.Ms, _worst?.What, _worst?.Activity);
    }

    /// <summary>
    /// A DispatcherTimer binds to the dispatcher of the thread that creates it. That happens when
    /// this class is first touched, so the first use must be on the UI thread.
    /// </summary>
    private static readonly DispatcherTimer Totals = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromHours(1)
    };

    /// <summary>Ctrl+F12 — shows or hides the stats panel.</summary>
    public static void TogglePanel(Window window)
    {
        if (_panel != null)
        {
            _panel.Close();
            _panel = null;
            return;
        }
        // A window whose content is not a Panel gets no panel, and _panel stays null.
        if (window.Content is Panel root)
            _panel = new StatsPanel(root);
    }

    public sealed record Stall(DateTime At, int Ms, string What, string Activity, string Gc);

    /// <summary>A small panel in the bottom right corner of the window, built
    /// from code, so any window whose content is a panel can show it.</summary>
    private sealed class StatsPanel
    {
        private readonly Panel _root;
        private readonly Border _box;
        private readonly TextBlock _text = new() { FontSize = 13, LineHeight = 17 };
        private readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        private long _since = Stopwatch.GetTimestamp();
        private int _frames;
        private double _fps;
        // Rendering can fire more than once for the same frame; repeats with the
        // same rendering time are not counted.
        private TimeSpan _lastFrame;

        public StatsPanel(Panel root)
        {
            _root = root;
            _box = new Border
            {
                Child = _text,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 16, 16),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                MaxWidth = 560
            };
            _box.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            _box.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            _text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            // The large spans let the box cover every row and column of a Grid. Other panels
            // ignore them.
            Grid.SetRowSpan(_box, 99);
            Grid.SetColumnSpan(_box, 99);
            Panel.SetZIndex(_box, 10000);
            root.Children.Add(_box);
            CompositionTarget.Rendering += OnFrame;
            _timer.Tick += (_, _) => Show();
            _timer.Start();
            Show();
        }

        private void OnFrame(object? sender, EventArgs e)
        {
            if (e is RenderingEventArgs rendering && rendering.RenderingTime == _lastFrame)
                return;
            if (e is RenderingEventArgs rendered)
                _lastFrame = rendered.RenderingTime;
            _frames++;
            var seconds = Stopwatch.GetElapsedTime(_since).TotalSeconds;
            // The rate is refreshed about once a second. For example, 58 frames over 1.02 s gives
            // about 57.
            if (seconds >= 1)
            {
                _fps = _frames / seconds;
                _frames = 0;
                _since = Stopwatch.GetTimestamp();
            }
        }

        public void Show()
        {
            var lines = new List<string>
            {
                $"Кадров в секунду: {_fps:0}   ·   замирания за сеанс: {_count} (от 250 мс: {_count250}, от 500 мс: {_count500})"
            };
            if (_worst is { } worst)
                lines.Add($"Худшее: {worst.Ms} мс — {worst.What}; {worst.Activity}");
            // The freshest stall is shown first.
            for (var i = Recent.Count - 1; i >= 0; i--)
            {
                var stall = Recent[i];
                lines.Add($"{stall.At:HH:mm:ss}  {stall.Ms} мс — {stall.What}; {stall.Activity}; сборки мусора {stall.Gc}");
            }
            _text.Text = string.Join("\n", lines);
        }

        public void Close()
        {
            // Rendering is a static event and would keep this panel counting frames after removal.
            CompositionTarget.Rendering -= OnFrame;
            _timer.Stop();
            _root.Children.Remove(_box);
        }
    }
}
