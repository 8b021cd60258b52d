using VelvoRix.Data;
using VelvoRix.Licensing;

namespace VelvoRix.Services.Licensing;

/// <summary>
/// Состояние одного дополнения на сегодня: подключено, на пробе, проба закончилась или не подключено.
/// </summary>
public sealed record ModuleState(LicenseModule Module, ModuleStatus Status, DateOnly Today, DateOnly? Ends, bool CanTry)
{

    /// <summary>Работает ли дополнение.</summary>
    public bool Works => Status is ModuleStatus.Trial or ModuleStatus.ProgramTrial or ModuleStatus.Active;

    public int DaysLeft => Ends is { } end ? Math.Max(0, end.DayNumber - Today.DayNumber + 1) : 0;

    public string Title => Status switch
    {
        ModuleStatus.Active => "Подключено",
        ModuleStatus.ProgramTrial => "Работает в пробный период программы — ещё " + LicenseState.Days(DaysLeft),
        ModuleStatus.Trial => $"Проба: ещё {LicenseState.Days(DaysLeft)} (до {Ends:dd.MM.yyyy} включительно)",
        ModuleStatus.TrialOver => $"Проба закончилась {Ends:dd.MM.yyyy}",
        _ => "Не подключено",
    };

    /// <summary>Почему отказано. Для дополнения, которое работает, — null.</summary>
    public string? Refusal => Status switch
    {
        ModuleStatus.TrialOver => $"Проба дополнения «{Module.Name}» закончилась {Ends:dd.MM.yyyy}: начатое можно довести до конца, а новое — после подключения "
                                  + "(Настройки → «Дополнения»).",
        ModuleStatus.Absent => $"Дополнение «{Module.Name}» не подключено. Попробовать или подключить — Настройки → «Дополнения».",
        _ => null,
    };
}

/// <summary>
/// То, что выяснилось из ключа до его сохранения: какой ключ стоит сейчас и что
/// при замене изменится. Человеку показывают <em>до</em> записи, не после.
/// </summary>
public sealed record KeyPreview(LicenseKey Key, LicenseKey? Current, IReadOnlyList<LicenseChange> Changes)
{
    public bool BecomesOrganization { get; init; }

    /// <summary>Ключ от другой лицензии, чем тот, что уже в программе.</summary>
    public bool OtherLicense => Current is not null && Current.LicenseNumber != Key.LicenseNumber;

    /// <summary>Есть ли среди изменений потери.</summary>
    public bool HasLoss => Changes.Any(c => c.IsLoss);

    /// <summary>Это тот же ключ, что уже в программе.</summary>
    public bool Same => Current is not null && Current.Number == Key.Number && Current.LicenseNumber == Key.LicenseNumber;

    public string Summary => LicenseChanges.Summary(Current, Key);
}

/// <summary>
/// Проверка лицензии перед записью и перед работой дополнений.
/// </summary>
public sealed class LicenseGate : IWriteGuard
{
    public string? Refusal { get; set; }

    public IReadOnlyList<ModuleState> Modules { get; set; } = [];

    public int? StaffLimit { get; set; }

    /// <summary>Работает ли дополнение с этим идентификатором.</summary>
    public bool Works(string module) => Modules.FirstOrDefault(m => m.Module.Id == module) is { Works: true };

    public void DemandModule(string module)
    {
        var state = Modules.FirstOrDefault(m => m.Module.Id == module);
        if (state is not { Works: true })
        {
            throw new ServiceException(state?.Refusal
                ?? $"Дополнение «{LicenseModules.Find(module)?.Name ?? module}» не подключено: Настройки → «Дополнения».");
        }
    }
}

/// <summary>
/// Метки лицензии в реестре, <c>HKCU\Software\VelvoRix\License</c>: начало пробы,
/// последний день работы, метки <see cref="Move"/> и <see cref="Newest"/> и начало
/// пробы каждого дополнения (<c>Module.{Id}</c>). Вне Windows ничего не читается и не пишется.
/// </summary>
public sealed class RegistryLicenseMarks : ILicenseMarks
{
    private const string Path = @"Software\VelvoRix\License";

    public DateOnly? TrialStart
    {
        get => Read("Start");
        set => Write("Start", value);
    }

    public DateOnly? LastSeen
    {
        get => Read("Seen");
        set => Write("Seen", value);
    }

    public string? Move
    {
        get => ReadText("Move");
        set => WriteText("Move", value);
    }

    public string? Newest
    {
        get => ReadText("Newest");
        set => WriteText("Newest", value);
    }

    private static string? ReadText(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Path);
        return key?.GetValue(name) as string;
    }

    private static void WriteText(string name, string? value)
    {
        if (!OperatingSystem.IsWindows() || value is null) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Path);
        key.SetValue(name, value);
    }

    public DateOnly? GetModuleTrial(string module) => Read("Module." + module);

    public void SetModuleTrial(string module, DateOnly day) => Write("Module." + module, day);

    private static DateOnly? Read(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Path);
        return key?.GetValue(name) is string text && DateOnly.TryParseExact(text, "yyyy-MM-dd", out var day) ? day : null;
    }

    private static void Write(string name, DateOnly? day)
    {
        if (!OperatingSystem.IsWindows() || day is not { } value)
        {
            return;
        }

        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Path);
        key.SetValue(name, value.ToString("yyyy-MM-dd"));
    }
}

public sealed class MemoryLicenseMarks : ILicenseMarks
{
    public DateOnly? TrialStart { get; set; }
    public DateOnly? LastSeen { get; set; }

    public string? Move { get; set; }

    public string? Newest { get; set; }

    public DateOnly? GetModuleTrial(string module) => _modules.TryGetValue(module, out var day) ? day : null;
    public void SetModuleTrial(string module, DateOnly day) => _modules[module] = day;

    private readonly Dictionary<string, DateOnly> _modules = [];
}
