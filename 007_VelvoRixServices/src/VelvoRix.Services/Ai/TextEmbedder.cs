/*
 * Turns text into a fixed-size, unit-length embedding vector using a BERT-style transformer
 * encoder computed directly on float arrays. The constructor runs once and reads the layer sizes
 * from config.json, every weight tensor from model.safetensors, and the WordPiece vocabulary from
 * vocab.txt into readonly fields. Embed takes a string through Tokens, which uses Words and then
 * WordPiece to build the id list. It then sums the embeddings, runs each Layer's self-attention
 * and feed-forward block with residual adds and LayerNorm, and pools and normalizes the result.
 * Embed reads the fields but writes only to arrays it allocates itself on each call.
 */
namespace VelvoRix.Services.Ai;

using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

/// <summary>
/// Семантический эмбеддер: nomic-embed-text-v1.5, прямой прогон на CPU.
/// Вектор размерности скрытого слоя, L2-нормированный.
/// </summary>
public sealed class TextEmbedder
{
    /// <summary>Префикс запроса.</summary>
    public const string Query = "search_query: ";

    /// <summary>Префикс документа.</summary>
    public const string Document = "search_document: ";

    /// <summary>Префикс парафразы.</summary>
    public const string Paraphrase = "paraphrase: ";

    /// <summary>
    /// Tokens caps its output at this count, including [CLS] and [SEP]; Embed reads position row i
    /// for each token, so the position table needs at least this many rows.
    /// </summary>
    private const int MaxTokens = 128;

    private readonly int _hidden;
    private readonly int _heads;
    private readonly int _inner;
    private readonly float _eps;
    /// <summary>
    /// Row-major vocabulary-by-hidden table; the row for token id t starts at t * _hidden.
    /// </summary>
    private readonly float[] _words;
    private readonly float[] _positions;
    /// <summary>
    /// Holds only the row for token type 0, because Embed adds that same row to every token.
    /// </summary>
    private readonly float[] _type;
    private readonly float[] _embNormW;
    private readonly float[] _embNormB;
    private readonly Layer[] _layers;
    /// <summary>
    /// Maps each vocab.txt line to its zero-based line index.
    /// </summary>
    private readonly Dictionary<string, int> _vocab;
    /// <summary>
    /// Ids of the special tokens, looked up once so that the tokenizer never has to search for
    /// them.
    /// </summary>
    private readonly int _cls;
    private readonly int _sep;
    private readonly int _unk;

    /// <summary>Размерность скрытого слоя.</summary>
    public int Size => _hidden;

    /// <summary>Создаёт эмбеддер из папки модели nomic-embed-text-v1.5.</summary>
    public TextEmbedder(string folder)
    {
        // GetProperty throws if any of these config keys is missing, so an incomplete model folder
        // fails here rather than at Embed.
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "config.json")));
        var model = config.RootElement;
        _hidden = model.GetProperty("hidden_size").GetInt32();
        _heads = model.GetProperty("num_attention_heads").GetInt32();
        _inner = model.GetProperty("intermediate_size").GetInt32();
        _eps = (float)model.GetProperty("layer_norm_eps").GetDouble();
        var layers = model.GetProperty("num_hidden_layers").GetInt32();

        // Indexing the returned dictionary with a tensor name that is absent throws, so every name
        // used below must exist in the file.
        var tensors = ReadSafetensors(Path.Combine(folder, "model.safetensors"));
        _words = tensors["embeddings.word_embeddings.weight"];
        _positions = tensors["embeddings.position_embeddings.weight"];
        // The range slice copies only the first _hidden floats, which is row 0 of the token-type
        // table.
        _type = tensors["embeddings.token_type_embeddings.weight"][.._hidden];
        _embNormW = tensors["embeddings.LayerNorm.weight"];
        _embNormB = tensors["embeddings.LayerNorm.bias"];
        _layers = new Layer[layers];
        for (var i = 0; i < layers; i++)
        {
            var p = $"encoder.layer.{i}.";
            _layers[i] = new Layer(
                tensors[p + "attention.self.query.weight"], tensors[p + "attention.self.query.bias"],
                tensors[p + "attention.self.key.weight"], tensors[p + "attention.self.key.bias"],
                tensors[p + "attention.self.value.weight"], tensors[p + "attention.self.value.bias"],
                tensors[p + "attention.output.dense.weight"], tensors[p + "attention.output.dense.bias"],
                tensors[p + "attention.output.LayerNorm.weight"], tensors[p + "attention.output.LayerNorm.bias"],
                tensors[p + "intermediate.dense.weight"], tensors[p + "intermediate.dense.bias"],
                tensors[p + "output.dense.weight"], tensors[p + "output.dense.bias"],
                tensors[p + "output.LayerNorm.weight"], tensors[p + "output.LayerNorm.bias"]);
        }

        // On duplicate lines, TryAdd keeps the first id, but id still advances; for example, lines
        // "a","b","a","c" give a=0, b=1, c=3, so ids stay equal to line numbers.
        _vocab = new(StringComparer.Ordinal);
        var id = 0;
        foreach (var line in File.ReadLines(Path.Combine(folder, "vocab.txt")))
        {
            _vocab.TryAdd(line, id++);
        }

        // Throws if the vocabulary lacks any of these three entries.
        _cls = _vocab["[CLS]"];
        _sep = _vocab["[SEP]"];
        _unk = _vocab["[UNK]"];
    }

    /// <summary>Читает safetensors в плоские float[] без зависимостей; только F32.</summary>
    private static Dictionary<string, float[]> ReadSafetensors(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The file begins with an 8-byte header length, followed by that many bytes of JSON,
        // followed by the raw tensor data.
        var headerLength = (int)BitConverter.ToUInt64(bytes, 0);
        using var header = JsonDocument.Parse(bytes.AsMemory(8, headerLength));
        // The data_offsets in the header count from the end of the header, not from the start of
        // the file.
        var dataStart = 8 + headerLength;

        var result = new Dictionary<string, float[]>();
        foreach (var entry in header.RootElement.EnumerateObject())
        {
            if (entry.Name == "__metadata__") continue;
            var info = entry.Value;
            if (info.GetProperty("dtype").GetString() != "F32")
            {
                throw new InvalidDataException($"{entry.Name}: только F32");
            }

            var offsets = info.GetProperty("data_offsets");
            var begin = dataStart + offsets[0].GetInt64();
            var end = dataStart + offsets[1].GetInt64();
            var floats = bytes.AsSpan((int)begin, (int)(end - begin));
            // The bytes are reinterpreted as floats in the machine's byte order, and ToArray gives
            // each tensor its own array, separate from the file buffer.
            result[entry.Name] = MemoryMarshal.Cast<byte, float>(floats).ToArray();
        }

        return result;
    }

    /// <summary>Токенизация WordPiece с [CLS] и [SEP], не длиннее MaxTokens.</summary>
    public List<int> Tokens(string text)
    {
        // Worked limit: once a word brings the list to 126 ids, the next word with 3 pieces gives
        // 129, which is trimmed to 127 before [SEP] makes 128. Empty text yields just [CLS, SEP].
        var result = new List<int> { _cls };
        foreach (var word in Words(text))
        {
            // The check runs before each word, so the last word may overshoot; the trim below cuts
            // that word's extra pieces.
            if (result.Count >= MaxTokens - 1) break;
            WordPiece(word, result);
        }

        if (result.Count > MaxTokens - 1)
        {
            result.RemoveRange(MaxTokens - 1, result.Count - (MaxTokens - 1));
        }

        result.Add(_sep);
        return result;
    }

    /// <summary>basic_tokenizer BERT: пробелы, пунктуация, CJK; управляющие выброшены.</summary>
    private static IEnumerable<string> Words(string text)
    {
        var word = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.Value;
            // Whitespace-category controls such as tab and newline pass this filter so that the
            // branch below can split on them.
            if (value == 0 || value == 0xFFFD || (IsControl(rune) && !Rune.IsWhiteSpace(rune)))
            {
                continue;
            }

            if (Rune.IsWhiteSpace(rune))
            {
                if (word.Length > 0)
                {
                    yield return word.ToString();
                    word.Clear();
                }
            }
            else if (IsPunctuation(rune) || IsChinese(value))
            {
                if (word.Length > 0)
                {
                    yield return word.ToString();
                    word.Clear();
                }

                yield return rune.ToString();
            }
            else
            {
                // Characters are only lowercased; everything else is kept unchanged.
                word.Append(Rune.ToLowerInvariant(rune).ToString());
            }
        }

        if (word.Length > 0)
        {
            yield return word.ToString();
        }
    }

    private static bool IsControl(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.Control or UnicodeCategory.Format;
    }

    private static bool IsPunctuation(Rune rune)
    {
        var value = rune.Value;
        // The ASCII ranges cover every printable non-alphanumeric character, so symbols such as
        // '$' or '+' count as punctuation even though Unicode does not class them that way.
        return value is (>= 33 and <= 47) or (>= 58 and <= 64) or (>= 91 and <= 96) or (>= 123 and <= 126)
            || Rune.IsPunctuation(rune);
    }

    private static bool IsChinese(int c)
    {
        // Each range is a block of CJK ideograph code points.
        return c is (>= 0x4E00 and <= 0x9FFF) or (>= 0x3400 and <= 0x4DBF) or (>= 0x20000 and <= 0x2A6DF)
            or (>= 0x2A700 and <= 0x2B73F) or (>= 0x2B740 and <= 0x2B81F) or (>= 0x2B820 and <= 0x2CEAF)
            or (>= 0xF900 and <= 0xFAFF) or (>= 0x2F800 and <= 0x2FA1F);
    }

    /// <summary>wordpiece BERT: словарь, длинные слова целиком [UNK].</summary>
    private void WordPiece(string word, List<int> ids)
    {
        // Length is counted in UTF-16 chars, and a word over 100 becomes a single [UNK] without
        // any lookup.
        if (word.Length > 100)
        {
            ids.Add(_unk);
            return;
        }

        // Marks where this word's pieces start, so that a failure partway through can roll them
        // back.
        var start = ids.Count;
        for (var begin = 0; begin < word.Length;)
        {
            // Greedy longest match: tries the whole remainder, then shrinks it one char at a time.
            // With "play" and "##ing" in the vocabulary, "playing" gives "play" and then "##ing".
            var end = word.Length;
            var tokenId = -1;
            while (end > begin)
            {
                // Every piece after the first takes the "##" prefix, as the vocabulary stores
                // continuation pieces that way.
                var piece = begin == 0 ? word[begin..end] : "##" + word[begin..end];
                if (_vocab.TryGetValue(piece, out var id))
                {
                    tokenId = id;
                    break;
                }

                end--;
            }

            // If no prefix matches at some position, the whole word collapses to one [UNK] and any
            // pieces already found are dropped.
            if (tokenId < 0)
            {
                ids.RemoveRange(start, ids.Count - start);
                ids.Add(_unk);
                return;
            }

            ids.Add(tokenId);
            begin = end;
        }
    }

    /// <summary>Тяжёлый прогон форварда; не блокировать основной поток.</summary>
    public float[] Embed(string text)
    {
        var ids = Tokens(text);
        var count = ids.Count;
        var h = _hidden;

        // x holds one row of h floats per token and is updated in place by every layer.
        var x = new float[count * h];
        for (var i = 0; i < count; i++)
        {
            var row = x.AsSpan(i * h, h);
            var word = _words.AsSpan(ids[i] * h, h);
            var position = _positions.AsSpan(i * h, h);
            for (var d = 0; d < h; d++)
            {
                // Input embedding = word row + position row i + token-type row 0.
                row[d] = word[d] + position[d] + _type[d];
            }

            Normalize(row, _embNormW, _embNormB);
        }

        // Scratch buffers are allocated once per call and reused by every layer; Linear overwrites
        // its target fully.
        var query = new float[count * h];
        var key = new float[count * h];
        var value = new float[count * h];
        var context = new float[count * h];
        var output = new float[count * h];
        var intermediate = new float[count * _inner];
        var down = new float[count * h];
        var scores = new float[count];
        // Heads split the hidden size into contiguous slices; with h = 768 and 12 heads, headSize
        // is 64 and scale is 0.125.
        var headSize = h / _heads;
        var scale = 1f / MathF.Sqrt(headSize);

        foreach (var layer in _layers)
        {
            Linear(x, count, h, layer.Q, layer.QB, h, query);
            Linear(x, count, h, layer.K, layer.KB, h, key);
            Linear(x, count, h, layer.V, layer.VB, h, value);

            for (var head = 0; head < _heads; head++)
            {
                var offset = head * headSize;
                for (var i = 0; i < count; i++)
                {
                    var q = query.AsSpan(i * h + offset, headSize);
                    // Subtracting the row maximum before exponentiating keeps each exp at most 1,
                    // which avoids overflow and leaves the softmax unchanged.
                    var max = float.MinValue;
                    for (var j = 0; j < count; j++)
                    {
                        scores[j] = Dot(q, key.AsSpan(j * h + offset, headSize)) * scale;
                        max = Math.Max(max, scores[j]);
                    }

                    // softmax по всем ключам: дополнения нет, маска внимания не нужна.
                    var sum = 0f;
                    for (var j = 0; j < count; j++)
                    {
                        // scores is overwritten with the exponentials, and sum collects their
                        // total for the division below.
                        sum += scores[j] = MathF.Exp(scores[j] - max);
                    }

                    var sequence = context.AsSpan(i * h + offset, headSize);
                    // Must be cleared because the loop below accumulates into it, and the buffer
                    // still holds values from the previous layer.
                    sequence.Clear();
                    for (var j = 0; j < count; j++)
                    {
                        var weight = scores[j] / sum;
                        var v = value.AsSpan(j * h + offset, headSize);
                        for (var d = 0; d < headSize; d++)
                        {
                            sequence[d] += weight * v[d];
                        }
                    }
                }
            }

            // Attention output projection, then a residual add into x and LayerNorm (post-norm
            // order).
            Linear(context, count, h, layer.O, layer.OB, h, output);
            for (var i = 0; i < count; i++)
            {
                var row = x.AsSpan(i * h, h);
                var added = output.AsSpan(i * h, h);
                for (var d = 0; d < h; d++)
                {
                    row[d] += added[d];
                }

                Normalize(row, layer.Norm1W, layer.Norm1B);
            }

            // Feed-forward block: expand to _inner, apply GELU, project back to h, then residual
            // add and LayerNorm again.
            Linear(x, count, h, layer.Up, layer.UpB, _inner, intermediate);
            for (var i = 0; i < intermediate.Length; i++)
            {
                intermediate[i] = Gelu(intermediate[i]);
            }

            Linear(intermediate, count, _inner, layer.Down, layer.DownB, h, down);
            for (var i = 0; i < count; i++)
            {
                var row = x.AsSpan(i * h, h);
                var added = down.AsSpan(i * h, h);
                for (var d = 0; d < h; d++)
                {
                    row[d] += added[d];
                }

                Normalize(row, layer.Norm2W, layer.Norm2B);
            }
        }

        // pooling по всем токенам, L2 нормирование.
        var vector = new float[h];
        // Sums the rows without dividing by count; the L2 step below makes the mean and the sum
        // give the same vector.
        for (var i = 0; i < count; i++)
        {
            for (var d = 0; d < h; d++)
            {
                vector[d] += x[i * h + d];
            }
        }

        // An all-zero sum would make every component NaN through 0/0.
        var norm = MathF.Sqrt(Dot(vector, vector));
        for (var d = 0; d < h; d++)
        {
            vector[d] /= norm;
        }

        return vector;
    }

    /// <summary>y = x W^T + b для всей последовательности.</summary>
    private static void Linear(float[] x, int n, int inputs, float[] w, float[] b, int outputs, float[] y)
    {
        // w is row-major with outputs rows of inputs floats, so row o dotted with the input row
        // gives output o.
        for (var i = 0; i < n; i++)
        {
            var row = x.AsSpan(i * inputs, inputs);
            var output = y.AsSpan(i * outputs, outputs);
            for (var o = 0; o < outputs; o++)
            {
                output[o] = Dot(row, w.AsSpan(o * inputs, inputs)) + b[o];
            }
        }
    }

    /// <summary>LayerNorm по последней оси.</summary>
    private void Normalize(Span<float> row, float[] w, float[] b)
    {
        // Uses the population variance, with _eps added inside the square root; this is why the
        // method is per-instance.
        var mean = 0f;
        foreach (var v in row)
        {
            mean += v;
        }

        mean /= row.Length;
        var variance = 0f;
        foreach (var v in row)
        {
            variance += (v - mean) * (v - mean);
        }

        var scale = 1f / MathF.Sqrt(variance / row.Length + _eps);
        for (var d = 0; d < row.Length; d++)
        {
            row[d] = (row[d] - mean) * scale * w[d] + b[d];
        }
    }

    /// <summary>Точный GELU: 0.5x(1+erf(x/sqrt2)), erf по Абрамовицу—Стегуну.</summary>
    private static float Gelu(float x)
    {
        // erf is odd, so it is evaluated for |z| and the sign is put back.
        var z = x / MathF.Sqrt(2f);
        var sign = z < 0 ? -1f : 1f;
        z = MathF.Abs(z);
        const float A1 = 0.254829592f, A2 = -0.284496736f, A3 = 1.421413741f, A4 = -1.453152027f,
            A5 = 1.061405429f, P = 0.3275911f;
        var t = 1f / (1f + P * z);
        var erf = 1f - (((((A5 * t + A4) * t + A3) * t + A2) * t + A1) * t) * MathF.Exp(-z * z);
        return 0.5f * x * (1f + sign * erf);
    }

    /// <summary>Векторное скалярное произведение (System.Numerics).</summary>
    public static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var sum = System.Numerics.Vector<float>.Zero;
        var index = 0;
        var step = System.Numerics.Vector<float>.Count;
        // Processes full SIMD blocks of Vector<float>.Count lanes; with length 10 and 8 lanes, one
        // vector step covers 8 and the scalar loop handles the last 2.
        for (; index <= a.Length - step; index += step)
        {
            // b must be at least as long as a, because only a.Length drives both loops.
            sum += new System.Numerics.Vector<float>(a[index..]) * new System.Numerics.Vector<float>(b[index..]);
        }

        var result = System.Numerics.Vector.Sum(sum);
        for (; index < a.Length; index++)
        {
            result += a[index] * b[index];
        }

        return result;
    }

    /// <summary>
    /// Weights of one encoder layer, in the order the constructor reads them from the tensor file.
    /// </summary>
    private sealed record Layer(
        float[] Q, float[] QB, float[] K, float[] KB, float[] V, float[] VB, float[] O, float[] OB,
        float[] Norm1W, float[] Norm1B, float[] Up, float[] UpB, float[] Down, float[] DownB,
        float[] Norm2W, float[] Norm2B);
}
