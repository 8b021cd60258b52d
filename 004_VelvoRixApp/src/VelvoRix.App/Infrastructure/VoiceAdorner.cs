/*
 * Places a small dictation button over the right edge of a text box and turns recorded speech into
 * text at the caret. A press starts a MicRecorder and a Dictation. A 120 ms timer then pulses the
 * button by input level and watches for release or a full buffer. A 600 ms timer feeds snapshots
 * to the dictation for interim text, with at most one step in flight. Ending the recording through
 * FinishAsync waits for that step, drops short or silent takes and runs the final recognition.
 * Show rewrites the same remembered range each time, so interim and final text overwrite each
 * other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelvoRix.Services;
using VelvoRix.Services.Ai;

namespace VelvoRix.App.Infrastructure;

/// <summary>A microphone button inside a text box, dictating with the assistant's speech service.
/// Hold it for a sentence — letting go puts the words where the caret is; click it again when the
/// text is long. A short hold becomes a click.</summary>
internal sealed class VoiceAdorner : Adorner
{
    /// <summary>
    /// A release at least this long after the press finishes dictation; a shorter press leaves
    /// recording running until the next press (click mode).
    /// </summary>
    private static readonly TimeSpan Hold = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// If the recording's peak is below this level, FinishAsync treats the take as silence and
    /// shows the microphone warning instead of recognising it.
    /// </summary>
    private const float Silence = 0.002f;

    private const string MicGlyph = "\uE720";   // Segoe MDL2 microphone
    private const string StopGlyph = "\uE71A";  // stop square
    private const string BusyGlyph = "\uE895";  // progress ring

    private const string IdleTip = "Надиктовать (ИИ-помощник): зажмите и говорите, отпустите — готово. " +
                                   "Для длинных заметок: нажмите, говорите, нажмите ещё раз";

    private readonly TextBox _box;
    private readonly SpeechService _speech;
    private readonly Button _button;
    private readonly TextBlock _glyph;
    private readonly VisualCollection _children;
    private readonly DispatcherTimer _pulse;
    private readonly DispatcherTimer _live;

    private FrameworkElement? _clear;
    private System.Windows.Controls.Primitives.ScrollBar? _scroll;
    /// <summary>
    /// Holds the result of ReadLocalValue so Cancel can put back a locally set padding, or clear it
    /// when there was none.
    /// </summary>
    private object? _padding;
    private MicRecorder? _recorder;
    private Dictation? _dictation;
    /// <summary>
    /// The running LiveAsync call. The live timer starts a new one only when this is null or
    /// completed, and FinishAsync awaits it before the final pass.
    /// </summary>
    private Task? _step;
    private DateTime _pressed;
    private bool _holding;
    private bool _busy;
    /// <summary>
    /// _at and _length mark the text Show last inserted. Each call replaces exactly this range, so
    /// interim text is rewritten in place rather than appended.
    /// </summary>
    private int _at;
    private int _length;

    public VoiceAdorner(TextBox box, SpeechService speech) : base(box)
    {
        _box = box;
        _speech = speech;

        _glyph = new TextBlock
        {
            Text = MicGlyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _glyph.SetResourceReference(TextBlock.ForegroundProperty, "AiTextBrush");

        _button = new Button
        {
            Content = _glyph,
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = IdleTip,
            Focusable = false
        };
        _button.SetResourceReference(StyleProperty, "AiOutlineButton");
        _button.PreviewMouseLeftButtonDown += async (_, e) => { e.Handled = true; await PressAsync(); };
        _button.PreviewMouseLeftButtonUp += async (_, e) => { e.Handled = true; await ReleaseAsync(); };

        _children = new VisualCollection(this) { _button };

        _pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // Opacity is 0.6 plus twice the level, with the added part capped at 0.4: level 0.1 gives
        // 0.8, and 0.3 or more gives 1.0. Polling the mouse also finishes a hold whose button-up
        // never reached the button.
        _pulse.Tick += async (_, _) =>
        {
            if (_recorder is null) return;
            _button.Opacity = 0.6 + Math.Min(0.4, _recorder.Level * 2f);
            if (_holding && Mouse.LeftButton != MouseButtonState.Pressed) await ReleaseAsync();
            else if (_recorder.IsFull) await FinishAsync();
        };

        _live = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // A tick does nothing while a step is still running, so slow recognition calls never
        // overlap; the next tick tries again.
        _live.Tick += (_, _) =>
        {
            if (_recorder is not null && _dictation is not null && _step is not { IsCompleted: false })
                _step = LiveAsync(_recorder, _dictation);
        };

        // Keep space for the button inside the box, next to the template's clear button and scroll bar.
        _padding = box.ReadLocalValue(Control.PaddingProperty);
        // Adds 26 to the right padding, enough for the 24-wide button plus a small gap, so typed
        // text stays clear of it.
        var p = box.Padding;
        box.Padding = new Thickness(p.Left, p.Top, p.Right + 26, p.Bottom);
        // Forces the template to be applied now, so FindName can find its parts inside the
        // constructor.
        box.ApplyTemplate();
        _clear = box.Template?.FindName("DeleteButton", box) as FrameworkElement;
        // When the template has no PART_VerticalScrollBar, falls back to the first vertical
        // ScrollBar found depth-first in the visual tree.
        _scroll = box.Template?.FindName("PART_VerticalScrollBar", box) as System.Windows.Controls.Primitives.ScrollBar
                  ?? FindChild<System.Windows.Controls.Primitives.ScrollBar>(box,
                      s => s.Orientation == System.Windows.Controls.Orientation.Vertical);
        // These handlers rerun ArrangeOverride whenever the clear button or scroll bar shows,
        // hides or resizes; Cancel detaches them.
        if (_clear is not null)
        {
            _clear.IsVisibleChanged += Rearrange;
            _clear.SizeChanged += Resized;
        }
        if (_scroll is not null)
        {
            _scroll.IsVisibleChanged += Rearrange;
            _scroll.SizeChanged += Resized;
        }
    }

    private void Rearrange(object sender, DependencyPropertyChangedEventArgs e) => InvalidateArrange();
    private void Resized(object sender, SizeChangedEventArgs e) => InvalidateArrange();

    /// <summary>
    /// Walks depth-first and checks a child before that child's descendants, returning the first
    /// match or null.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent, Func<T, bool> fits) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match && fits(match)) return match;
            if (FindChild(child, fits) is { } deeper) return deeper;
        }
        return null;
    }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    /// <summary>
    /// Measuring the button fills its DesiredSize for ArrangeOverride, while the adorner itself
    /// claims the whole box.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        _button.Measure(constraint);
        return AdornedElement.RenderSize;
    }

    /// <summary>
    /// For example, a 300-wide box with a 24-wide button and a visible 20-wide clear button with
    /// right margin 2 gives right = 26 and x = 250. Single-line boxes centre the button vertically;
    /// multi-line ones pin it 4 from the top.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = _button.DesiredSize;
        var right = 4d;
        if (_clear is { IsVisible: true } c) right += c.ActualWidth + c.Margin.Right;
        if (_box.AcceptsReturn && _scroll is { IsVisible: true } s) right += s.ActualWidth;
        var x = Math.Max(0, AdornedElement.RenderSize.Width - size.Width - right);
        var y = _box.AcceptsReturn ? 4 : Math.Max(0, (AdornedElement.RenderSize.Height - size.Height) / 2);
        _button.Arrange(new Rect(new Point(x, y), size));
        return finalSize;
    }

    /// <summary>Called when the box goes away while a sentence is still being written down.</summary>
    public void Cancel()
    {
        _pulse.Stop();
        _live.Stop();
        _recorder?.Dispose();
        _recorder = null;
        _dictation = null;
        if (_clear is not null)
        {
            _clear.IsVisibleChanged -= Rearrange;
            _clear.SizeChanged -= Resized;
        }
        if (_scroll is not null)
        {
            _scroll.IsVisibleChanged -= Rearrange;
            _scroll.SizeChanged -= Resized;
        }
        if (_padding is Thickness padded) _box.Padding = padded;
        else _box.ClearValue(Control.PaddingProperty);
    }

    /// <summary>
    /// Ignored while the final pass runs. A press during click-mode recording finishes it.
    /// Capturing the mouse keeps the button-up event going to the button.
    /// </summary>
    private async Task PressAsync()
    {
        if (_busy) return;
        if (_recorder is not null) { await FinishAsync(); return; }   // long dictation: stop and put it in
        if (!Start()) return;
        _pressed = DateTime.UtcNow;
        _holding = true;
        _button.CaptureMouse();       // keep the pointer captured however far the cursor strays
    }

    private async Task ReleaseAsync()
    {
        // Only a press that actually started recording sets _holding, so stray releases are
        // ignored.
        if (!_holding) return;
        _holding = false;
        _button.ReleaseMouseCapture();
        if (_recorder is null) return;
        if (DateTime.UtcNow - _pressed >= Hold) await FinishAsync();
        else _button.ToolTip = "Говорите… Нажмите ещё раз, когда закончите";
    }

    /// <summary>
    /// Returns false without recording when the box is read-only or disabled, when the microphone
    /// reports a switched-off state, or when the recorder fails to start.
    /// </summary>
    private bool Start()
    {
        if (_box.IsReadOnly || !_box.IsEnabled) return false;

        var state = MicRecorder.SwitchedOff();
        if (state is not null)
        {
            Serilog.Log.Information("Voice: the microphone of Windows is {State}", state);
            Dialogs.Warning(SwitchedOffText(state));
            return false;
        }

        try
        {
            _recorder = new MicRecorder();
            _recorder.Start();
        }
        catch (InvalidOperationException ex)
        {
            // A recorder whose Start threw is disposed, so no half-started device stays open.
            _recorder?.Dispose();
            _recorder = null;
            Serilog.Log.Warning("Voice: the microphone did not start: {Message}", ex.Message);
            Dialogs.Warning(ex.Message);
            return false;
        }

        _dictation = new Dictation(_speech);
        _step = null;

        // Spoken words go where the caret is. When the box has no focus, the words go at the end.
        if (!_box.IsKeyboardFocusWithin) _box.Select(_box.Text.Length, 0);
        else if (_box.SelectionLength > 0) _box.SelectedText = "";
        // _at is fixed here: with no focus it is the end of the text, and with focus any selection
        // has just been deleted.
        _at = _box.SelectionStart;
        _length = 0;

        _glyph.Text = StopGlyph;
        _glyph.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
        _button.ToolTip = "Говорите… Отпустите, когда закончите";
        _pulse.Start();
        _live.Start();
        return true;
    }

    /// <summary>
    /// Shows the interim text only when the step reports new text and this dictation is still
    /// current. A failed step is only logged, since the final pass recognises everything anyway.
    /// </summary>
    private async Task LiveAsync(MicRecorder recorder, Dictation dictation)
    {
        try
        {
            if (await dictation.StepAsync(recorder.Snapshot()) && ReferenceEquals(dictation, _dictation))
                Show(dictation.Text);
        }
        catch (ServiceException ex)
        {
            Serilog.Log.Warning("Voice: a step of the text failed: {Message}", ex.Message);
        }
    }

    private async Task FinishAsync()
    {
        // _busy keeps a timer tick and a press from both finishing the same recording. The timers
        // stop first so no new step starts.
        if (_recorder is not { } recorder || _dictation is not { } dictation || _busy) return;
        _busy = true;
        _holding = false;
        _pulse.Stop();
        _live.Stop();

        var samples = recorder.Stop();
        // Peak is read before Dispose, while the recorder still exists.
        var peak = recorder.Peak;
        recorder.Dispose();
        _recorder = null;

        _button.Opacity = 1;
        _glyph.Text = BusyGlyph;
        _glyph.SetResourceReference(TextBlock.ForegroundProperty, "AiTextBrush");
        _button.ToolTip = "Распознаю…";

        // Treats the samples as 16,000 per second, so 8000 samples is 0.5 s. Anything under 0.3 s,
        // such as 4000 samples, is dropped without a warning.
        var seconds = samples.Length / 16000d;
        try
        {
            // The last step must finish before the final pass runs.
            if (_step is { } step) await step;

            // Show("") removes any interim text that is already in the box.
            if (seconds < 0.3) { Show(""); return; }
            if (peak < Silence)
            {
                Show("");
                Serilog.Log.Information("Voice: {Seconds:F1} s of silence (peak {Peak:F4})", seconds, peak);
                // Uses the reported switched-off state, or the "не слышит" wording when Windows
                // reports none.
                Dialogs.Warning(SwitchedOffText(MicRecorder.SwitchedOff() ?? "не слышит"));
                return;
            }

            var text = await dictation.FinishAsync(samples);
            Serilog.Log.Information("Voice: {Seconds:F1} s, peak {Peak:F3} → {Letters} letters, the model asked {Passes} times",
                seconds, peak, text.Length, dictation.Passes);

            Show(text);
            if (text.Length == 0) { Dialogs.Warning("Не разобрал ни слова. Скажите ещё раз — ближе к микрофону и чуть громче."); return; }

            _box.Focus();
            // The caret lands after the inserted sentence, including any spaces Show added.
            _box.CaretIndex = _at + _length;
        }
        catch (ServiceException ex)
        {
            // Interim text from earlier live steps stays in the box on this path.
            Serilog.Log.Warning("Voice: {Message}", ex.Message);
            Dialogs.Warning(ex.Message);
        }
        finally
        {
            // Restores the idle state on every path, so the next press works.
            _busy = false;
            _dictation = null;
            _step = null;
            _glyph.Text = MicGlyph;
            _button.ToolTip = IdleTip;
        }
    }

    /// <summary>Put the recognised sentence where it was spoken. Recognised again from the start, so
    /// the words already in place are taken away first and the sentence goes in its place.</summary>
    private void Show(string text)
    {
        var existing = _box.Text ?? "";
        // If the text was edited so that the remembered range runs past its end, inserts at the
        // end and replaces nothing.
        if (_at > existing.Length || _at + _length > existing.Length) { _at = existing.Length; _length = 0; }

        // A sentence takes its space from the words around it — without it they run into one another.
        var before = _at > 0 ? existing[_at - 1] : ' ';
        var after = _at + _length < existing.Length ? existing[_at + _length] : ' ';
        // With "abc|def" and text "hi", the result is " hi ". After a trailing space only "hi " is
        // inserted, and box edges count as whitespace. Empty text inserts nothing, so a removal
        // leaves no stray spaces.
        var sentence = text.Length == 0 ? "" : (char.IsWhiteSpace(before) ? "" : " ") + text + (char.IsWhiteSpace(after) ? "" : " ");

        _box.Select(_at, _length);
        _box.SelectedText = sentence;
        // The stored length includes the added spaces, so the next Show replaces them as well.
        _length = sentence.Length;
        _box.Select(_at + _length, 0);

        // Scrolls to the bottom of the box, not to the insertion point.
        if (_box.AcceptsReturn) _box.ScrollToEnd();
    }

    /// <summary>
    /// The "не слышит" marker from FinishAsync picks the silence wording; any other state is placed
    /// into the sentence as the microphone's state.
    /// </summary>
    private static string SwitchedOffText(string state) =>
        (state == "не слышит"
            ? "Микрофон ничего не записал — тишина."
            : "Микрофон " + state + " в Windows — программа его не слышит.") +
        "\n\nВключите его: на ноутбуке — клавиша с перечёркнутым микрофоном (часто F4), " +
        "или Параметры Windows → Система → Звук → «Ввод»: у микрофона не должно быть выключенного звука, " +
        "громкость — не на нуле. Потом нажмите микрофон ещё раз.";
}
