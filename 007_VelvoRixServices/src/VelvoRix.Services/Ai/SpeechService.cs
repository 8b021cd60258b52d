/*
 * Turns 16 kHz mono samples into text on this computer. RecognizeAsync checks that the set is
 * installed, then runs Recognize on a pool thread under _gate. Recognize builds log-mel features
 * frame by frame from the static Fourier and Filters tables, lazily opens the session and
 * vocabulary through Open, runs the model and greedily decodes the CTC output. The session and
 * _tokens are shared state, so recognition and Release both take _gate.
 */
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelvoRix.Services.Ai;

/// <summary>Речь в текст: 16 000 отсчётов в секунду, моно, от −1 до 1.</summary>
public interface ISpeechRecognizer
{
    bool IsReady { get; }

    Task<string> RecognizeAsync(float[] samples, CancellationToken cancel = default);
}

/// <summary>
/// Распознавание речи на этом компьютере: модель GigaAM v3 (CTC) из «Основного набора», прогон через ONNX Runtime.
/// Звук → лог-мел-спектр (64 полосы, окно 20 мс, шаг 10 мс) → модель → по кадру самый вероятный токен,
/// повторы и пустые выкинуты. Модель открывается по первому вопросу и держится до <see cref="Release"/>.
/// </summary>
public sealed class SpeechService(AiModelStore store) : ISpeechRecognizer, IDisposable
{
    /// <summary>
    /// Window/2 + 1 = 161 spectrum bins per frame, which is the width of Filters and of the power
    /// buffer.
    /// </summary>
    private const int Rate = 16000, Window = 320, Hop = 160, Bands = 64;

    /// <summary>Пустой токен CTC — «здесь ничего не сказано».</summary>
    private const string Blank = "<blk>";

    /// <summary>
    /// Built once per process when the type initialises; Filters is 64 × 161.
    /// </summary>
    private static readonly float[,] Filters = MelFilters();
    private static readonly (float[] Cos, float[] Sin) Fourier = FourierTable();
    /// <summary>
    /// Set from 0 to 1 at most once per process, because a second SetDllImportResolver call for the
    /// same assembly throws.
    /// </summary>
    private static int _resolver;

    /// <summary>
    /// Guards _session and _tokens, so a recognition never runs on a session that Release is
    /// disposing.
    /// </summary>
    private readonly Lock _gate = new();
    private InferenceSession? _session;
    private string[] _tokens = [];

    public bool IsReady => store.IsInstalled(AiCatalog.Base);

    /// <summary>
    /// An uninstalled set throws synchronously, before any task starts; cancellation is only
    /// checked once the lock is taken, not during recognition.
    /// </summary>
    public Task<string> RecognizeAsync(float[] samples, CancellationToken cancel = default)
    {
        if (!IsReady)
        {
            throw new ServiceException("Распознавание речи не скачано: Настройки → «Дополнения» → «ИИ-помощник».");
        }
        return Task.Run(() =>
        {
            lock (_gate)
            {
                cancel.ThrowIfCancellationRequested();
                return Recognize(samples);
            }
        }, cancel);
    }

    /// <summary>Отпускает модель — например, перед удалением её файлов.</summary>
    public void Release()
    {
        lock (_gate)
        {
            _session?.Dispose();
            _session = null;
        }
    }

    public void Dispose() => Release();

    private string Recognize(float[] samples)
    {
        // Whole windows only; for example, 16000 samples give (16000 − 320) / 160 + 1 = 99 frames.
        // Input shorter than 320 samples returns "" without opening the model.
        var frames = samples.Length < Window ? 0 : (samples.Length - Window) / Hop + 1;
        if (frames == 0)
        {
            return "";
        }
        var session = Open();
        // Batch of one, laid out as bands by time.
        var features = new DenseTensor<float>([1, Bands, frames]);
        var power = new float[Window / 2 + 1];
        for (var f = 0; f < frames; f++)
        {
            Spectrum(samples.AsSpan(f * Hop, Window), power);
            for (var b = 0; b < Bands; b++)
            {
                double sum = 0;
                for (var k = 0; k < power.Length; k++) sum += Filters[b, k] * power[k];
                // The clamp keeps silence at log(1e-9) ≈ −20.7 instead of negative infinity.
                features[0, b, f] = (float)Math.Log(Math.Clamp(sum, 1e-9, 1e9));
            }
        }

        // Inputs are matched by metadata order: the first gets the features, and an optional
        // second gets the frame count as a one-element long tensor.
        var names = session.InputMetadata.Keys.ToList();
        var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(names[0], features) };
        if (names.Count > 1)
        {
            inputs.Add(NamedOnnxValue.CreateFromTensor(names[1], new DenseTensor<long>(new long[] { frames }, [1])));
        }
        using var results = session.Run(inputs);
        // Read as [batch, time, vocabulary].
        var logits = results[0].AsTensor<float>();

        // CTC: самый вероятный токен кадра; повтор подряд — тот же токен, пустой — пауза.
        var blank = Array.IndexOf(_tokens, Blank) is >= 0 and var at ? at : logits.Dimensions[2] - 1;
        var text = new System.Text.StringBuilder();
        // Starting from blank lets the first real token through. A blank between two equal tokens
        // resets previous, so "a a blk a" yields "aa".
        var previous = blank;
        for (var t = 0; t < logits.Dimensions[1]; t++)
        {
            var best = 0;
            for (var v = 1; v < logits.Dimensions[2]; v++)
                if (logits[0, t, v] > logits[0, t, best]) best = v;
            // Ids beyond the vocabulary are dropped rather than indexed.
            if (best != blank && best != previous && best < _tokens.Length) text.Append(_tokens[best]);
            previous = best;
        }
        // '▁' becomes a space; splitting and rejoining trims the text and collapses runs of
        // spaces.
        return string.Join(' ', text.Replace('▁', ' ').ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private InferenceSession Open()
    {
        if (_session is not null)
        {
            return _session;
        }
        // The resolver is registered before the session is created, so the native library load can
        // go through it.
        UseDownloadedEngine();
        try
        {
            // Строка словаря — «токен номер»; у пробела внутри слова свой знак ▁.
            var vocab = File.ReadAllLines(store.PathOf(AiCatalog.SpeechVocab)).Where(l => l.Length > 0)
                .Select((line, i) => line.LastIndexOf(' ') is > 0 and var space && int.TryParse(line[(space + 1)..], out var id)
                    ? (Token: line[..space], Id: id) : (Token: line, Id: i)).ToList();
            // Ids missing from the file stay null in _tokens. A line with no trailing number takes
            // its index among the non-empty lines, and "ab 12" maps token "ab" to id 12.
            _tokens = new string[vocab.Max(v => v.Id) + 1];
            foreach (var (token, id) in vocab) _tokens[id] = token;
            return _session = new InferenceSession(store.PathOf(AiCatalog.SpeechModel));
        }
        catch (Exception e) when (e is OnnxRuntimeException or IOException or InvalidOperationException)
        {
            // If the session fails after _tokens is filled, _session stays null and the next call
            // tries again.
            throw new ServiceException("Модель распознавания речи не открылась — скачайте «Основной набор» заново (" + e.Message + ").");
        }
    }

    /// <summary>В Windows ONNX Runtime берётся из набора (<see cref="AiCatalog.OnnxRuntimeDll"/>), если он скачан.</summary>
    private void UseDownloadedEngine()
    {
        var dll = store.PathOf(AiCatalog.OnnxRuntimeDll);
        // Interlocked.Exchange returns the previous value, so only the first caller with the file
        // present on Windows registers.
        if (!OperatingSystem.IsWindows() || !File.Exists(dll) || Interlocked.Exchange(ref _resolver, 1) != 0)
        {
            return;
        }
        // Returning IntPtr.Zero for other names, or for a failed load, falls back to the default
        // search.
        NativeLibrary.SetDllImportResolver(typeof(InferenceSession).Assembly, (name, _, _) =>
            name == "onnxruntime" && NativeLibrary.TryLoad(dll, out var handle) ? handle : IntPtr.Zero);
    }

    /// <summary>Мощность спектра одного окна (окно Ханна).</summary>
    private static void Spectrum(ReadOnlySpan<float> frame, float[] power)
    {
        // A direct DFT costs 320 × 161 products per frame. k·n mod Window reuses the single-period
        // table, because cos and sin repeat every Window samples.
        var (cos, sin) = Fourier;
        for (var k = 0; k < power.Length; k++)
        {
            double re = 0, im = 0;
            for (var n = 0; n < Window; n++)
            {
                var i = k * n % Window;
                // Hann weight 0.5 − 0.5·cos(2πn/N), taken from the same table.
                var x = frame[n] * (0.5 - 0.5 * cos[n]);
                re += x * cos[i];
                im -= x * sin[i];
            }
            power[k] = (float)(re * re + im * im);
        }
    }

    private static (float[] Cos, float[] Sin) FourierTable() =>
        (Enumerable.Range(0, Window).Select(i => (float)Math.Cos(2 * Math.PI * i / Window)).ToArray(),
         Enumerable.Range(0, Window).Select(i => (float)Math.Sin(2 * Math.PI * i / Window)).ToArray());

    /// <summary>Треугольные мел-фильтры (шкала HTK, без нормировки), от 0 до 8 кГц.</summary>
    private static float[,] MelFilters()
    {
        static double Mel(double hz) => 2595 * Math.Log10(1 + hz / 700);
        static double Hz(double mel) => 700 * (Math.Pow(10, mel / 2595) - 1);
        var bins = Window / 2 + 1;
        // There are 66 edges, evenly spaced in mel from 0 to Mel(8000) ≈ 2840, then converted back
        // to Hz.
        var points = Enumerable.Range(0, Bands + 2).Select(i => Hz(Mel(Rate / 2.0) * i / (Bands + 1))).ToArray();
        var filters = new float[Bands, bins];
        for (var b = 0; b < Bands; b++)
        {
            for (var k = 0; k < bins; k++)
            {
                // Bin k is centred at k · 8000 / 160 = 50k Hz.
                var hz = k * (Rate / 2.0) / (bins - 1);
                var up = (hz - points[b]) / (points[b + 1] - points[b]);
                var down = (points[b + 2] - hz) / (points[b + 2] - points[b + 1]);
                // The triangle rises from points[b] to a peak of 1 at points[b+1] and falls to
                // points[b+2]; the negative sides are cut to 0.
                filters[b, k] = (float)Math.Max(0, Math.Min(up, down));
            }
        }
        return filters;
    }
}
