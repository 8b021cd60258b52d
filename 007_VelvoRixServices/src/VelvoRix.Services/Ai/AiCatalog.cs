/*
 * Declares the three AI sets that can be installed: the base set (speech and search), a language
 * model on the CPU, and a GPU build of the language-model server. Each set is a static record
 * listing its download files, and each file carries a URL, an expected byte size, a hash and an
 * optional mapper. The mapper turns an archive entry name into a relative target path, or returns
 * null to drop that entry; a null mapper means the file is stored under its own path. Outputs are
 * the relative paths used to tell whether a set is installed. Static initializers run in text
 * order, so Mirror must precede Base, and All must follow the three sets.
 */
namespace VelvoRix.Services.Ai;

/// <summary>Наборы Каталога. Суммы и хеши выписаны со источников — переносить один в один.</summary>
public static class AiCatalog
{
    /// <summary>
    /// Each Hugging Face prefix resolves against a fixed revision, so the files stay the same and
    /// the sizes and hashes below keep matching.
    /// </summary>
    private const string GigaAm = "https://huggingface.co/istupakov/gigaam-v3-onnx/resolve/322c3b29492673eb7d0b434bfa9dfb8653e34d02/";
    private const string Frida = "https://huggingface.co/sergeyzh/rubert-mini-frida/resolve/32a82388a9f99c99eca74494731f7ee6e9a9fe3a/";
    /// <summary>
    /// The GGUF weights and the license come from two different repositories, so they need two
    /// prefixes.
    /// </summary>
    private const string QwenGguf = "https://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/e87f176479d0855a907a41277aca2f8ee7a09523/";
    private const string Qwen = "https://huggingface.co/Qwen/Qwen3.5-4B/resolve/851bf6e806efd8d0a36b00ddf55e13ccb7b8cd0a/";

    /// <summary>Из архива llama.cpp берёт только файлы корня: llama-server.exe, библиотеки (из «-impl.dll» —
    /// только llama-server-impl.dll) и лицензии; кладёт их в папку <paramref name="folder"/>.</summary>
    private static Func<string, string?> ServerOnly(string folder) => e =>
        !e.Contains('/') && !(e.EndsWith("-impl.dll", StringComparison.OrdinalIgnoreCase)
                              && !e.Equals("llama-server-impl.dll", StringComparison.OrdinalIgnoreCase))
        && (e.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            || e.Equals("llama-server.exe", StringComparison.OrdinalIgnoreCase)
            || e.StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase))
            ? folder + "/" + e : null;

    /// <summary>
    /// Compares with ordinal, case-sensitive equality and returns the first set in All with that
    /// Id, or null for an unknown id.
    /// </summary>
    public static AiSet? Find(string id) => All.FirstOrDefault(s => s.Id == id);
    /// <summary>
    /// These ids are the keys that Find matches, so each must be unique within All.
    /// </summary>
    public const string BaseId = "base";
    public const string LanguageId = "llm";
    public const string LanguageGpuId = "llm-gpu";
    /// <summary>
    /// This path is not downloaded directly. The Base zip mapper extracts it from the entry ending
    /// in "/lib/onnxruntime.dll".
    /// </summary>
    public const string OnnxRuntimeDll = "engine/onnxruntime.dll";
    public const string SpeechModel = "speech/v3_e2e_ctc.int8.onnx";
    public const string SpeechVocab = "speech/v3_e2e_ctc_vocab.txt";
    public const string SearchModel = "search/model.safetensors";
    public const string SearchVocab = "search/vocab.txt";
    public const string SearchBank = "search/bank-324341d8e6be.bin";
    public const string SearchConfig = "search/config.json";
    /// <summary>
    /// ServerOnly("llama") produces this path by mapping the root entry "llama-server.exe" to
    /// "llama/llama-server.exe".
    /// </summary>
    public const string LlamaServer = "llama/llama-server.exe";
    /// <summary>
    /// This is the same mapping as LlamaServer, but it comes from the Vulkan archive through
    /// ServerOnly("llama-gpu").
    /// </summary>
    public const string LlamaServerGpu = "llama-gpu/llama-server.exe";
    /// <summary>
    /// Only Language downloads this file. LanguageGpu lists only its server in Outputs, so it
    /// relies on Language to provide the model.
    /// </summary>
    public const string LanguageModel = "language/Qwen3.5-4B-Q4_K_M.gguf";

    /// <summary>
    /// The version appears in both the zip name and the release URL, so a change here also requires
    /// a new size and hash for that file.
    /// </summary>
    private const string OnnxRuntimeVersion = "1.31.1";

    /// <summary>
    /// Trimming the trailing slash before appending "/ai" leaves exactly one separator. This is a
    /// readonly field rather than a const because it is built by a method call.
    /// </summary>
    public static readonly string Mirror = "https://updates.velvorix.example/velvorix".TrimEnd('/') + "/ai";

    /// <summary>
    /// Outputs leave out the license, README and zip files, so deleting one of them does not mark
    /// the set as uninstalled. DownloadSize still counts them, including the 82929944 bytes of the
    /// runtime zip.
    /// </summary>
    public static readonly AiSet Base = new(BaseId, 1, "Основной набор",
        "Голос вместо клавиатуры в нарядах и записи, поиск работ по смыслу. Работает на любом ПК с 8 ГБ памяти.",
        Files:
        [
            new AiFile(SpeechModel, GigaAm + "v3_e2e_ctc.int8.onnx", 224893347L,
                "2e3fcb7a7b66030336fd10c2fcfb033bd1dc7e1bf238fe5cfd83b1d0cfc9d28e", null),
            new AiFile(SpeechVocab, GigaAm + "v3_e2e_ctc_vocab.txt", 2007L,
                "142de7570b3de5b3035ce111a89c228e80e6085273731d944093ddf24fa539cd", null),
            new AiFile("speech/LICENSE.txt", GigaAm + "LICENSE.txt", 1070L,
                "f00de6715714c7a63d08639cdbfaa40224eefc407302614bd19f1a8b98c875aa", null),
            new AiFile(SearchModel, Mirror + "/324341d8e6be/model.safetensors", 129063328L,
                "324341d8e6bed3ddf817f558d1962c5ff625bfc409522917a729184db806d1b6", null),
            new AiFile(SearchBank, Mirror + "/95e84dc29ddb/bank-324341d8e6be.bin", 9328455L,
                "95e84dc29ddb248039c5216711335a578fc7f561bb47ac6afaa232ea0447803c", null),
            new AiFile(SearchVocab, Frida + "vocab.txt", 1164495L,
                "922e683050fe99b6c458e2cde448bd7e090846afe5f4a66db5207b139d5a226f", null),
            new AiFile(SearchConfig, Frida + "config.json", 712L,
                "f50373ed9239505d535398ccba70e3e7185ccbe3f32831cc9aa56051c4c9c772", null),
            new AiFile("search/README.md", Frida + "README.md", 11883L,
                "48ba8a7a74079d61ab22a9ceb43a28db819007f903551175249807847d7063f5", null),
            new AiFile("onnxruntime-win-x64-" + OnnxRuntimeVersion + ".zip",
                "https://github.com/microsoft/onnxruntime/releases/download/v" + OnnxRuntimeVersion
                    + "/onnxruntime-win-x64-" + OnnxRuntimeVersion + ".zip",
                82929944L, "5869e26bb25314375f2d5ef1877e3ea06b1543d6c710e6e4a1ec2f7177ab4b2c",
                e => e.EndsWith("/lib/onnxruntime.dll", StringComparison.OrdinalIgnoreCase) ? OnnxRuntimeDll
                    : e.EndsWith("/LICENSE", StringComparison.OrdinalIgnoreCase) ? "engine/LICENSE.txt"
                    : e.EndsWith("/ThirdPartyNotices.txt", StringComparison.OrdinalIgnoreCase) ? "engine/ThirdPartyNotices.txt"
                    : null),
        ],
        Outputs: [OnnxRuntimeDll, SpeechModel, SpeechVocab, SearchModel, SearchVocab, SearchConfig]);

    /// <summary>Языковая модель: портативный llama.cpp + Qwen3.5-4B. llama-server.exe зависит от DLL самого
    /// релиза — берём весь zip.</summary>
    public static readonly AiSet Language = new(LanguageId, 1, "Языковая модель",
        "Передача смены: заметки раскладываются по делам и нарядам (дальше — выводы текстом в «Сводке», трудные таблицы). Нужно 3,5 ГБ свободной памяти, задача — до минуты. При нескольких компьютерах её хватит на одном — остальные отдают задачи ему.",
        Files:
        [
            new AiFile("llama-b12125-bin-win-cpu-x64.zip",
                "https://github.com/ggml-org/llama.cpp/releases/download/b12125/llama-b12125-bin-win-cpu-x64.zip",
                24730921L, "968091ccb8c230e0cf7e0eed386310703bebae4a4fd4375f0c57db53958307d8", ServerOnly("llama")),
            new AiFile(LanguageModel, QwenGguf + "Qwen3.5-4B-Q4_K_M.gguf", 2740937888L,
                "00fe7986ff5f6b463e62455821146049db6f9313603938a70800d1fb69ef11a4", null),
            new AiFile("language/LICENSE.txt", Qwen + "LICENSE", 11544L,
                "bbedc3fda3305820b977265f01b8619d87570a6739de3a5582c3464840f1e57a", null),
        ],
        Outputs: [LlamaServer, LanguageModel]);

    /// <summary>Языковая на видеокарте: сборка Vulkan того же выпуска llama.cpp. Сама модель берётся из
    /// набора «Языковая модель».</summary>
    public static readonly AiSet LanguageGpu = new(LanguageGpuId, 1, "Языковая модель на видеокарте",
        "Языковая модель считает на видеокарте — на нашем замере втрое быстрее процессора (передача смены — 13 с вместо 40), и процессор остаётся программе. Нужна «Языковая модель»: сама модель — её.",
        Files:
        [
            new AiFile("llama-b12125-bin-win-vulkan-x64.zip",
                "https://github.com/ggml-org/llama.cpp/releases/download/b12125/llama-b12125-bin-win-vulkan-x64.zip",
                37683656L, "29db801266e784d17fbc9dd7ff9b6a350d2b665bdc5658216f37d91c09918f07", ServerOnly("llama-gpu")),
        ],
        Outputs: [LlamaServerGpu]);

    /// <summary>
    /// Static initializers run in text order, so this list must stay below Base, Language and
    /// LanguageGpu. If it were placed above them, it would capture nulls and Find would throw on
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<AiSet> All = [Base, Language, LanguageGpu];
}
