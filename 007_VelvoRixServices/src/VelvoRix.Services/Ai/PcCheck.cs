using System.Diagnostics;
using System.Text.Json;
using VelvoRix.Data;

namespace VelvoRix.Services.Ai;

/// <summary>Потянет ли компьютер набор ИИ.</summary>
public enum AiFit
{
    Ok,
    /// <summary>Будет медленно.</summary>
    Warn,
    /// <summary>Не потянет.</summary>
    Reject,
}

/// <summary>Приговор проверки одному набору.</summary>
/// <param name="Set">Идентификатор набора (<see cref="AiSet.Id"/>).</param>
/// <param name="Name">Название набора.</param>
/// <param name="Why">Почему так; для подходящего — «подходит».</param>
public sealed record AiVerdict(string Set, string Name, AiFit Fit, string Why);

/// <summary>Что узнали о компьютере.</summary>
/// <param name="TotalRam">Память, байт.</param>
/// <param name="FreeRam">Свободная память, байт.</param>
/// <param name="MemorySticks">Планок памяти; не узнали — null.</param>
/// <param name="MemoryGbps">Скорость памяти, ГБ/с; не измерили — null.</param>
/// <param name="FreeDisk">Свободно на диске с данными, байт; не узнали — null.</param>
public sealed record PcFacts(string Cpu, int Threads, bool Avx2, long TotalRam, long FreeRam,
    int? MemorySticks, double? MemoryGbps, long? FreeDisk, IReadOnlyList<GpuCard> Cards);

/// <summary>Итог проверки компьютера: сведения, приговоры наборам и советы.</summary>
public sealed record PcCheck(PcFacts Facts, IReadOnlyList<AiVerdict> Verdicts, IReadOnlyList<string> Advice, DateTime At)
{
    /// <summary>Приговор набору; набора нет среди проверенных — не потянет.</summary>
    public AiFit FitFor(AiSet set) => Verdicts.FirstOrDefault(v => v.Set == set.Id)?.Fit ?? AiFit.Reject;
}

/// <summary>Правила проверки: что нужно каждому набору.</summary>
public static class PcCheckRules
{
    private const double BytesPerGb = 1024.0 * 1024 * 1024;

    /// <summary>Памяти для языковой модели — не меньше, ГБ.</summary>
    public const double LanguageRamGb = 8;

    /// <summary>Памяти для основного набора — не меньше, ГБ.</summary>
    public const double BaseRamGb = 4;

    /// <summary>Медленнее этого память тормозит языковую модель, ГБ/с.</summary>
    public const double SlowMemoryGbps = 15;

    public static string Gb(long bytes) => (bytes / BytesPerGb).ToString("0.#") + " ГБ";

    /// <summary>Приговоры всем наборам каталога и советы по тому, что мешает.</summary>
    public static PcCheck Judge(PcFacts facts, DateTime at)
    {
        var verdicts = AiCatalog.All.Select(set => Judge(set, facts)).ToList();
        var advice = verdicts.Where(v => v.Fit != AiFit.Ok).Select(v => $"«{v.Name}»: {v.Why}").ToList();
        return new PcCheck(facts, verdicts, advice, at);
    }

    private static AiVerdict Judge(AiSet set, PcFacts facts)
    {
        var ram = facts.TotalRam / BytesPerGb;
        (AiFit Fit, string Why) verdict =
            facts.FreeDisk is { } free && free < set.DownloadSize + (long)BytesPerGb
                ? (AiFit.Reject, $"на диске с данными свободно {Gb(free)}, а нужно {Gb(set.DownloadSize + (long)BytesPerGb)}")
            : set.Id == AiCatalog.LanguageGpuId
                ? GpuRules.Fit(facts.Cards) is { } card
                    ? (AiFit.Ok, $"считает видеокарта {card.Name}")
                    : (AiFit.Reject, $"нет видеокарты со своей памятью от {GpuRules.MinGb:0.#} ГБ")
            : set.Id == AiCatalog.LanguageId
                ? !facts.Avx2 ? (AiFit.Reject, "процессор без AVX2")
                : ram < LanguageRamGb ? (AiFit.Reject, $"памяти {Gb(facts.TotalRam)}, а нужно от {LanguageRamGb:0} ГБ")
                : facts.MemoryGbps < SlowMemoryGbps || facts.MemorySticks is 1
                    ? (AiFit.Warn, "память медленная — ответы будут идти долго")
                : facts.Threads < 4 ? (AiFit.Warn, $"у процессора всего {facts.Threads} потока") : (AiFit.Ok, "подходит")
            : ram < BaseRamGb ? (AiFit.Reject, $"памяти {Gb(facts.TotalRam)}, а нужно от {BaseRamGb:0} ГБ")
            : !facts.Avx2 ? (AiFit.Warn, "процессор без AVX2 — распознавание речи будет медленным")
            : (AiFit.Ok, "подходит");
        return new AiVerdict(set.Id, set.Name, verdict.Fit, verdict.Why);
    }
}

/// <summary>Проверка компьютера перед скачиванием наборов ИИ; последний итог хранится в папке данных.</summary>
public sealed class PcCheckService(AppPaths paths, GpuService gpu, IClock clock)
{
    private string LastFile => Path.Combine(paths.DataDir, "pc-check.json");

    /// <summary>Проверяет компьютер и запоминает итог.</summary>
    public async Task<PcCheck> RunAsync()
    {
        var facts = await Task.Run(Facts);
        var check = PcCheckRules.Judge(facts, clock.Now);
        Directory.CreateDirectory(paths.DataDir);
        await File.WriteAllTextAsync(LastFile, JsonSerializer.Serialize(check));
        return check;
    }

    /// <summary>Итог прошлой проверки; её не было или файл не читается — null.</summary>
    public PcCheck? Last()
    {
        try
        {
            return File.Exists(LastFile) ? JsonSerializer.Deserialize<PcCheck>(File.ReadAllText(LastFile)) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    private PcFacts Facts()
    {
        var memory = GC.GetGCMemoryInfo();
        long? disk;
        try { disk = new DriveInfo(Path.GetPathRoot(paths.DataDir)!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { disk = null; }
        return new PcFacts(CpuName(), Environment.ProcessorCount, System.Runtime.Intrinsics.X86.Avx2.IsSupported,
            memory.TotalAvailableMemoryBytes, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes,
            null, MemorySpeed(), disk, gpu.All);
    }

    private static string CpuName()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString", null) is string name ? name.Trim() : "не удалось узнать";
        return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "не удалось узнать";
    }

    /// <summary>Скорость памяти: сколько гигабайт в секунду проходит копирование большого блока.</summary>
    private static double? MemorySpeed()
    {
        const int size = 64 * 1024 * 1024, rounds = 8;
        try
        {
            var from = new byte[size];
            var to = new byte[size];
            Array.Fill(from, (byte)1);
            var watch = Stopwatch.StartNew();
            for (var i = 0; i < rounds; i++) from.AsSpan().CopyTo(to);
            // копирование и читает, и пишет блок
            return 2.0 * size * rounds / 1024 / 1024 / 1024 / watch.Elapsed.TotalSeconds;
        }
        catch (OutOfMemoryException)
        {
            return null;
        }
    }
}
