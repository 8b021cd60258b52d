namespace VelvoRix.Services.Ai;

/// <summary>What the owner said in one press — transcribed while he is still
/// talking, so release only waits for the last piece.</summary>
public sealed class Dictation(SpeechService speech)
{
    /// <summary>Samples per second.</summary>
    private const int Rate = 16000;

    /// <summary>Nothing is sent to the model this small — it cannot do anything with it.</summary>
    private const int MinPiece = Rate * 2 / 5;

    private readonly List<string> _closed = [];
    private int _from;
    private string _open = "";

    /// <summary>What has been heard so far, as it should be shown; changes with
    /// each pass and not between them.</summary>
    public string Text => string.Join(" ", _closed.Append(_open).Where(t => t.Length > 0));

    /// <summary>The passes made so far.</summary>
    public int Passes { get; private set; }

    /// <summary>Recognizes a pause if one ended; returns whether <see cref="Text"/> changed.</summary>
    public async Task<bool> StepAsync(float[] record, CancellationToken cancel = default)
    {
        if (record.Length - _from < MinPiece) return false;
        var before = Text;
        var takeable = record.AsMemory(_from);
        var cut = SpeechPieces.Cut(takeable.Span);
        if (cut > 0)
        {
            _closed.Add(await speech.RecognizeAsync(takeable[..cut].ToArray(), cancel));
            _from += cut;
            _open = "";
        }
        else _open = await speech.RecognizeAsync(takeable.ToArray(), cancel);
        Passes++;
        return Text != before;
    }

    /// <summary>Runs after the key is let go and returns what was said.</summary>
    public async Task<string> FinishAsync(float[] record, CancellationToken cancel = default)
    {
        var rest = record.Length > _from ? record[_from..] : [];
        _open = rest.Length < Rate / 4 ? "" : await speech.RecognizeAsync(rest, cancel);
        Passes++;
        return Text;
    }
}

/// <summary>Where a recorded question pauses — the cut follows silence, never the clock.</summary>
public static class SpeechPieces
{
    private const int Rate = 16000, Frame = Rate / 10,
        PauseFrames = 5, SpeechFrames = 3;

    /// <summary>A piece longer than this with no pause is cut at its quietest spot.</summary>
    private const int LongPiece = 2 * Rate * 10;

    /// <summary>No forced cut is made nearer the start than this.</summary>
    private const int ShortestCut = 120 * Frame;

    /// <returns>How much to take off, or -1 if the speaker has not stopped yet.</returns>
    public static int Cut(ReadOnlySpan<float> samples)
    {
        var frames = samples.Length / Frame;
        if (frames < 8) return -1;
        var level = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            var frame = samples.Slice(f * Frame, Frame);
            foreach (var x in frame) sum += x * x;
            level[f] = Math.Sqrt(sum / frame.Length);
        }

        var sorted = level.OrderBy(x => x).ToArray();
        var silence = sorted[Math.Min(frames - 1, frames / 10)];
        var peak = sorted[Math.Min(frames - 1, frames * 9 / 10)];
        var speech = Math.Max(0.004, Math.Min(silence * 3.0, peak * 0.2));
        var cut = -1;
        int run = 0, quiet = 0;
        for (var f = 0; f < frames; f++)
        {
            if (level[f] >= speech)
            {
                if (quiet >= PauseFrames && run >= SpeechFrames) cut = (f - quiet / 2) * Frame;
                quiet = 0;
                run++;
            }
            else quiet++;
        }
        if (quiet >= PauseFrames && run >= SpeechFrames) cut = (frames - quiet / 2) * Frame;
        if (cut > 0 || samples.Length <= LongPiece) return cut;

        // No pause anywhere: cut where it was quietest, so no word is split.
        var start = ShortestCut / Frame;
        var quietest = start;
        for (var f = start; f < Math.Min(frames, 200); f++)
            if (level[f] < level[quietest]) quietest = f;
        return quietest * Frame + Frame / 2;
    }
}
