using System.Security.Cryptography;
using VelvoRix.Services.Licensing;

namespace VelvoRix.Services.Updates;

/// <summary>
/// Обращение программы к сайту обновлений: адрес ставится самой собой и всегда идёт
/// с этими пометами (см. VERSIONING.md → «Сайт обновлений → что присылает программа»).
/// </summary>
/// <param name="Install">Установка на устройстве — UUID, случайность из ОС; лежит рядом с контекстом лицензии.</param>
/// <param name="Base">База — бумажка с печатью внутри <c>velvorix.db</c> (<c>Base.Id</c>): едет с файлом.</param>
/// <param name="License">Номер ключа; пустой, пока пробный период.</param>
/// <param name="State">Состояние лицензии за последние сутки — длинным словом (<c>trial-over</c>, не кодом состояния).</param>
public sealed record CheckIn(string Install, string Base, int? License, string State)
{
    /// <summary>
    /// These strings are the header names as sent to the update site. Renaming a constant changes
    /// the outgoing request, not just the code.
    /// </summary>
    public const string InstallHeader = "X-VelvoRix-Install";
    public const string BaseHeader = "X-VelvoRix-Base";
    public const string LicenseHeader = "X-VelvoRix-License";
    public const string StateHeader = "X-VelvoRix-State";

    /// <summary>Заголовки исходящего обращения; номера ключа нет, пока ключа нет.</summary>
    public IEnumerable<(string Name, string Value)> Headers()
    {
        yield return (InstallHeader, Install);
        yield return (BaseHeader, Base);
        // With no key, the license header is left out entirely rather than sent empty.
        if (License is { } key) yield return (LicenseHeader, key.ToString());
        // State is always sent, even during the trial, as the word chosen by StateOf.
        yield return (StateHeader, State);
    }

    /// <summary>32 символа нижнего hex-регистра.</summary>
    public static bool IsValid(string? id) =>
        id is { Length: 32 } && id.All(static c => c is >= 'a' and <= 'f' or >= '0' and <= '9');

    /// <summary>
    /// Sixteen random bytes give exactly 32 lowercase hex characters, so every new id passes
    /// IsValid.
    /// </summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>Состояние лицензии словом, которое сайт пишет в журнал обращений.</summary>
    public static string StateOf(LicenseStatus status) => status switch
    {
        LicenseStatus.Trial => "trial",
        LicenseStatus.TrialOver => "trial-over",
        LicenseStatus.Active => "key",
        LicenseStatus.Moving => "moving",
        LicenseStatus.Ended => "ended",
        _ => "misfit",
    };
}
