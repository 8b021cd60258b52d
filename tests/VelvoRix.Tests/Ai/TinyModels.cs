/*
 * Writes, into a test's data folder, the AI package files the program expects, and wires a service
 * provider the way the program wires itself. ServicesAsync returns that provider with the database
 * migrated. InstallLanguage and InstallBase write files and the .ok marker through an
 * AiModelStore, and tests call them before or after building services. The speech model is
 * hand-encoded ONNX protobuf built by Node, Tensor and Value on top of the Varint, Int, Str and
 * Field encoders. The search model is a safetensors file with its vocabulary and config.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Ai;

namespace VelvoRix.Tests.Ai;

/// <summary>
/// Крошечные модели, которые тест делает сам: настоящих здесь не скачать.
/// Речь — ONNX-граф с входами и выходом GigaAM (features [1,64,T] → log_probs [1,T,3]): низкий тон — «да»,
/// высокий — «нет», тишина — пусто. Поиск — BERT без слоёв: вектор фразы — сумма векторов её слов.
/// </summary>
internal static class TinyModels
{
    /// <summary>Службы программы, как их собирает она сама, на своей папке данных; база поднята миграциями.</summary>
    public static async Task<ServiceProvider> ServicesAsync(string dataDir, string? server = null, string pc = "МАСТЕРСКАЯ")
    {
        var services = new ServiceCollection().AddLogging();
        // The server argument goes into AppPaths; the Postgres test passes its connection string
        // here, the other tests pass nothing.
        services.AddVelvoRixCore(new AppPaths(dataDir, server));
        services.AddSingleton(new ThisPc(pc));
        var provider = services.BuildServiceProvider();
        // The context is disposed before returning, so the caller owns only the provider and must
        // dispose it. Migrations run on every call, so a second provider on an already migrated
        // base has nothing left to apply.
        await using var db = await provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        await db.Database.MigrateAsync();
        return provider;
    }

    /// <summary>Ставит «Языковую модель»: вместо llama-server — замена из stubs/LlamaServer (или <paramref name="server"/>).</summary>
    public static void InstallLanguage(string dataDir, string? server = null)
    {
        var store = new AiModelStore(new AppPaths(dataDir));
        // Every output of the package gets an empty file so that it counts as present. The
        // executable is then overwritten with a script.
        foreach (var output in AiCatalog.Language.Outputs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store.PathOf(output))!);
            File.WriteAllBytes(store.PathOf(output), []);
        }
        var exe = store.PathOf(AiCatalog.LlamaServer);
        // By default the script runs llama-server.dll from the test output folder, forwarding all
        // arguments through "$@". Otherwise it runs the given shell text.
        File.WriteAllText(exe, "#!/bin/sh\n" + (server ?? $"exec dotnet \"{Path.Combine(AppContext.BaseDirectory, "llama-server.dll")}\" \"$@\"") + "\n");
        // Owner read, write and execute let the script run as a program. SetUnixFileMode throws on
        // Windows, so these tests need a Unix system.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The marker holds the package version and is written last. Deleting it is how
        // LanguageModelTests takes the model away.
        File.WriteAllText(Path.Combine(store.Root, AiCatalog.LanguageId + ".ok"), AiCatalog.Language.Version.ToString());
    }

    /// <summary>Ставит «Основной набор» так, как его оставляет AiModelStore: файлы и отметка выпуска.</summary>
    public static AiModelStore InstallBase(string dataDir, params string[] searchWords)
    {
        var store = new AiModelStore(new AppPaths(dataDir));
        foreach (var output in AiCatalog.Base.Outputs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store.PathOf(output))!);
            // Empty files first. The speech and search files below then overwrite theirs with
            // working content, and the .ok marker comes last.
            File.WriteAllBytes(store.PathOf(output), []);
        }
        File.WriteAllBytes(store.PathOf(AiCatalog.SpeechModel), Speech());
        // Line order matches the model's three outputs: index 0 is «да», 1 is «нет» and 2 is
        // blank.
        File.WriteAllLines(store.PathOf(AiCatalog.SpeechVocab), ["▁да 0", "▁нет 1", "<blk> 2"]);
        Search(store, searchWords);
        File.WriteAllText(Path.Combine(store.Root, AiCatalog.BaseId + ".ok"), AiCatalog.Base.Version.ToString());
        return store;
    }

    /// <summary>16 кГц: тон <paramref name="hz"/> (0 — тишина) на <paramref name="seconds"/>.</summary>
    public static float[] Tone(double hz, double seconds) => Enumerable.Range(0, (int)(seconds * 16000))
        .Select(i => hz == 0 ? 0f : (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / 16000))).ToArray();

    private static void Search(AiModelStore store, string[] words)
    {
        // The hidden size, shared by every tensor and by the config written below.
        const int h = 64;
        // Four special tokens come first, then each word followed by its capitalised form. With
        // «замена» first, it gets id 4 and «Замена» gets id 5.
        string[] vocab = ["[PAD]", "[UNK]", "[CLS]", "[SEP]", .. words.SelectMany(w => new[] { w, char.ToUpper(w[0]) + w[1..] })];
        var random = new Random(12);
        // The special tokens keep zero vectors. The other rows are filled in pairs by the loop.
        var rows = vocab.Select((_, i) => i < 4 ? new float[h] : null).ToArray();
        // Each word and its capitalised form share one vector, so case does not change a phrase's
        // vector. The fixed seed makes the vectors the same on every run.
        for (var i = 4; i < vocab.Length; i += 2)
            rows[i] = rows[i + 1] = Enumerable.Range(0, h).Select(_ => (float)random.NextDouble() - 0.5f).ToArray();
        // Position and token-type embeddings are all zero and LayerNorm has weight 1 and bias 0,
        // so only which words occur shapes the output.
        var tensors = new (string, int, float[])[]
        {
            ("embeddings.word_embeddings.weight", vocab.Length, rows.SelectMany(r => r!).ToArray()),
            ("embeddings.position_embeddings.weight", 128, new float[128 * h]),
            ("embeddings.token_type_embeddings.weight", 2, new float[2 * h]),
            ("embeddings.LayerNorm.weight", 1, Enumerable.Repeat(1f, h).ToArray()),
            ("embeddings.LayerNorm.bias", 1, new float[h]),
        };
        var header = new Dictionary<string, object>();
        var data = new MemoryStream();
        foreach (var (name, count, values) in tensors)
        {
            // Offsets are in bytes, 4 per float. With the seven words of SmartSearchTests the
            // vocabulary has 18 entries, so word embeddings span 0 to 18 × 64 × 4 = 4608.
            header[name] = new { dtype = "F32", shape = new[] { count, values.Length / count }, data_offsets = new[] { data.Length, data.Length + values.Length * 4 } };
            data.Write(values.SelectMany(BitConverter.GetBytes).ToArray());
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        // Safetensors layout: the JSON header's length as an 8-byte integer, the header, then the
        // raw tensor data.
        File.WriteAllBytes(store.PathOf(AiCatalog.SearchModel), [.. BitConverter.GetBytes((ulong)json.Length), .. json, .. data.ToArray()]);
        File.WriteAllLines(store.PathOf(AiCatalog.SearchVocab), vocab);
        // num_hidden_layers is 0, so the model is the embedding layer alone.
        File.WriteAllText(store.PathOf(AiCatalog.SearchConfig), JsonSerializer.Serialize(new
        {
            hidden_size = h, num_attention_heads = 1, intermediate_size = h, layer_norm_eps = 1e-12, num_hidden_layers = 0,
        }));
    }

    /// <summary>ONNX (protobuf) вручную: Transpose → MatMul → Add. Логит токена — средняя громкость его полос.</summary>
    private static byte[] Speech()
    {
        // A row-major 64 × 3 matrix, indexed as weights[band * 3 + token].
        var weights = new float[64 * 3];
        for (var band = 0; band < 64; band++)
        {
            // Bands 5 to 12 feed token 0 at 1/8 each, so its logit is the mean of those 8 bands.
            // Bands 50 to 57 do the same for token 1.
            weights[band * 3] = band is >= 5 and < 13 ? 1 / 8f : 0;
            weights[band * 3 + 1] = band is >= 50 and < 58 ? 1 / 8f : 0;
        }
        // The perm 0, 2, 1 swaps the last two axes, turning [1,64,T] into [1,T,64]. The MatMul
        // with w [64,3] then gives [1,T,3], to which b adds −5 for token 2 only.
        var graph = Join(
            Node("Transpose", ["features"], "x", Join(Str(1, "perm"), Int(8, 0), Int(8, 2), Int(8, 1), Int(20, 7))),
            Node("MatMul", ["x", "w"], "y", []),
            Node("Add", ["y", "b"], "log_probs", []),
            Str(2, "tiny-ctc"),
            Field(5, Tensor("w", [64, 3], weights)),
            Field(5, Tensor("b", [3], [0, 0, -5])),
            Field(11, Value("features", 1, [1, 64, -1])),
            Field(11, Value("feature_lengths", 7, [1])),
            Field(12, Value("log_probs", 1, [1, -1, 3])));
        // Wraps the graph in the model message that gets written to disk.
        return Join(Int(1, 8), Field(8, Join(Str(1, ""), Int(2, 13))), Field(7, graph));
    }

    /// <summary>
    /// Each input is written as field 1, the output as field 2 and the op name as field 4. The
    /// attribute is added only when one is given.
    /// </summary>
    private static byte[] Node(string op, string[] inputs, string output, byte[] attribute) => Field(1, Join(
        [.. inputs.Select(i => Str(1, i)), Str(2, output), Str(4, op), .. attribute.Length > 0 ? [Field(5, attribute)] : Array.Empty<byte[]>()]));

    /// <summary>
    /// Dims are written as repeated varints, and values go as raw bytes, 4 per float, in machine
    /// byte order.
    /// </summary>
    private static byte[] Tensor(string name, long[] dims, float[] values) => Join(
        [.. dims.Select(d => Int(1, d)), Int(2, 1), Str(8, name), Field(9, values.SelectMany(BitConverter.GetBytes).ToArray())]);

    /// <summary>
    /// A negative dim becomes the named dimension "T", so the time axis may be any length and no
    /// negative number reaches Varint.
    /// </summary>
    private static byte[] Value(string name, int type, long[] dims) => Join(Str(1, name), Field(2, Field(1, Join(Int(1, type),
        Field(2, Join([.. dims.Select(d => Field(1, d < 0 ? Str(2, "T") : Int(1, d)))]))))));

    /// <summary>
    /// Concatenates the encoded pieces in order; protobuf messages are just their fields laid end
    /// to end.
    /// </summary>
    private static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    /// <summary>
    /// Wire type 0: the tag is the field number shifted left by 3, followed by the value as a
    /// varint.
    /// </summary>
    private static byte[] Int(int field, long value) => [.. Varint((ulong)(field << 3)), .. Varint((ulong)value)];
    private static byte[] Str(int field, string text) => Field(field, Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Wire type 2: tag, byte length as a varint, then the bytes. Str and every nested message go
    /// through this.
    /// </summary>
    private static byte[] Field(int field, byte[] bytes) => [.. Varint((ulong)(field << 3 | 2)), .. Varint((ulong)bytes.Length), .. bytes];

    /// <summary>
    /// Base-128 encoding, low 7 bits first, with the high bit set while more bytes follow. For
    /// example, 300 gives 0xAC 0x02, and 0 still gives one byte because of the do-while loop.
    /// </summary>
    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            var b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value == 0 ? b : (byte)(b | 0x80));
        } while (value != 0);
        return [.. bytes];
    }
}
