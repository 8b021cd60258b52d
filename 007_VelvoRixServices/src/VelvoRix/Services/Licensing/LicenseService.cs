using System.Globalization;
using System.IO;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Licensing;
using VelvoRix.Services.Documents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace VelvoRix.Services.Licensing;

/// <summary>
/// The license service. It starts the trial clock at the first run and keeps its days both in the settings
/// and in a registry mark; the earliest start and the latest seen day win, and the date of the server of
/// updates, when known, keeps both from running ahead. It reads and checks the entered key, counts the
/// move period of a key issued for another computer, the trials of the modules, and builds key requests.
/// </summary>
public sealed class LicenseService(
    SettingsService settings,
    OrganizationService organizations,
    AppPaths paths,
    ThisPc pc,
    IClock clock,
    ILicenseMarks marks,
    LicenseGate gate,
    ILogger<LicenseService> logger,
    RealDate realDate,
    IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>Длина пробного периода, дней.</summary>
    public const int TrialDays = 30;

    /// <summary>How many days a key issued for another computer keeps working after the move.</summary>
    public const int MoveDays = 14;

    /// <summary>Пробный период дополнения — столько дней с его первого запуска.</summary>
    public const int ModuleTrialDays = 14;

    /// <summary>The format of the day in the settings and in the mark of the registry.</summary>
    private const string Day = "yyyy-MM-dd";

    /// <summary>The answer for requests the seller handles through support.</summary>
    public const string SupportText = "Нужно больше компьютеров или сотрудников — напишите в поддержку.";

    /// <summary>The current state. Until <see cref="RefreshAsync"/> runs, it is null.</summary>
    public LicenseState? Current { get; private set; }

    /// <summary>The state has changed: the screens ask again.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Reads the state: the earliest day of start and the latest day seen, the installed key, the modules
    /// and their trials. The counted day never goes back: if the clock was set back, the latest day seen
    /// is used, and the date of the server of updates caps days that ran ahead.
    /// </summary>
    public async Task<LicenseState> RefreshAsync()
    {
        DateOnly date = DateOnly.FromDateTime(clock.Now);
        if (realDate.Today is { } real && date > real.AddDays(1))
        {
            date = real;
        }
        string? raw = await settings.GetAsync("License.TrialStart");
        DateOnly trialStart = Earliest(Parse(raw), Mark(() => marks.TrialStart)) ?? date;
        if (realDate.Today is { } added && trialStart > added.AddDays(1))
        {
            trialStart = added;
        }
        await KeepAsync("License.TrialStart", trialStart, m => m.TrialStart, (m, d) => m.TrialStart = d);
        raw = await settings.GetAsync("License.LastSeen");
        DateOnly? seen = Latest(Parse(raw), Mark(() => marks.LastSeen));
        if (realDate.Today is { } added1 && seen > added1.AddDays(1))
        {
            logger.LogWarning("The license day {Seen} was ahead of the date of the server of updates {Real}: forgotten", seen, added1);
            seen = added1;
        }
        DateOnly counted = Latest(date, seen)!.Value;
        await KeepAsync("License.LastSeen", counted, m => m.LastSeen, (m, d) => m.LastSeen = d);
        LicenseKey? key = null;
        string? problem = null;
        raw = await settings.GetAsync("License.Key");
        if (!string.IsNullOrEmpty(raw))
        {
            try
            {
                key = LicenseKeys.Read(raw);
            }
            catch (LicenseException ex)
            {
                problem = "Введённый ключ не читается: " + ex.Message;
            }
        }
        string? keyPc = await KeyPcAsync();
        Organization? organization = await organizations.GetAsync();
        DateOnly end = trialStart.AddDays(TrialDays - 1);
        LicenseStatus status = LicenseStatus.TrialOver;
        DateOnly? moveEnds = null;
        if (key is not null)
        {
            KeyMisfit? misfit = Misfit(key, keyPc, organization);
            problem = misfit?.Problem;
            status = misfit is not null ? LicenseStatus.Misfit : key.IsOverOn(counted) ? LicenseStatus.Ended : LicenseStatus.Active;
            if (misfit is { OtherPc: true } && !key.IsOverOn(counted))
            {
                DateOnly start = await MoveStartAsync(keyPc!, counted);
                if ((moveEnds = start.AddDays(MoveDays - 1)) >= counted)
                {
                    status = LicenseStatus.Moving;
                }
            }
        }
        if (status is not (LicenseStatus.Active or LicenseStatus.Moving) && counted <= end)
        {
            status = LicenseStatus.Trial;
        }

        // Each module is counted separately, from its own first trial day.
        var modules = new List<ModuleState>();
        foreach (LicenseModule item in LicenseModules.All)
        {
            modules.Add(await ModuleAsync(item, status, key, counted, end));
        }
        var state = new LicenseState(status, counted, end, key, keyPc, problem, counted > date, moveEnds) { Modules = modules };
        if (Current?.Status != state.Status)
        {
            logger.LogInformation("License: {Status}, trial till {TrialEnds}, key {Number} {Term}", state.Status, end, key?.Number, key?.Term);
        }
        Current = state;
        gate.Refusal = state.Refusal;
        gate.StaffLimit = status is LicenseStatus.Active or LicenseStatus.Moving ? key!.StaffLimit : null;
        gate.Modules = modules;
        Changed?.Invoke(this, EventArgs.Empty);

        return state;
    }

    /// <summary>
    /// Пересчитывает состояние, когда известная дата сервера обновлений не совпадает с днём состояния
    /// или часы компьютера отстают.
    /// </summary>
    public async Task FollowRealDateAsync()
    {
        if (realDate.Today is not { } real || Current is not { } state)
        {
            return;
        }
        if (state.Today != real || state.ClockBehind)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// What the module comes to: bought with the key, working in the program trial, on its own trial,
    /// or off (marked as lost by the key when the program works by a key).
    /// </summary>
    private async Task<ModuleState> ModuleAsync(LicenseModule module, LicenseStatus status, LicenseKey? key, DateOnly today, DateOnly trialEnds)
    {
        string setting = SettingKeys.LicenseModuleTrial(module.Id);
        DateOnly? start = Earliest(Parse(await settings.GetAsync(setting)), Mark(() => marks.GetModuleTrial(module.Id)));
        if (start is { } first)
        {
            await KeepAsync(setting, first, m => m.GetModuleTrial(module.Id), (m, d) => m.SetModuleTrial(module.Id, d));
        }
        bool byKey = status is LicenseStatus.Active or LicenseStatus.Moving;
        if (key?.Has(module.Id) ?? false)
        {
            return new ModuleState(module, ModuleStatus.Active, today, null, false);
        }
        if (status == LicenseStatus.Trial)
        {
            return new ModuleState(module, ModuleStatus.ProgramTrial, today, trialEnds, false);
        }
        if (start is { } begun)
        {
            DateOnly ends = begun.AddDays(ModuleTrialDays - 1);
            return new ModuleState(module, today <= ends ? ModuleStatus.Trial : ModuleStatus.TrialOver, today, ends, false);
        }
        return new ModuleState(module, ModuleStatus.Absent, today, null, byKey);
    }

    /// <summary>
    /// Starts the trial of a module. When the module cannot be tried, the reason is thrown with the sentence.
    /// </summary>
    public async Task<LicenseState> TryModuleAsync(string module)
    {
        LicenseState state = await RefreshAsync();
        ModuleState item = state.Module(module)
            ?? throw new ServiceException("Такого дополнения в этой версии программы нет.");

        if (!item.CanTry)
        {
            string why = item.Status switch
            {
                ModuleStatus.Active => "Дополнение «" + item.Module.Name + "» уже подключено.",
                ModuleStatus.ProgramTrial => "В пробный период программы «" + item.Module.Name + "» и так работает.",
                ModuleStatus.Trial or ModuleStatus.TrialOver => "Проба дополнения «" + item.Module.Name + "» уже была — она бывает один раз.",
                _ => "Попробовать дополнение можно, когда программа работает по ключу: Настройки → «Лицензия».",
            };
            throw new ServiceException(why);
        }
        DateOnly day = state.Today;
        await settings.SetAsync(SettingKeys.LicenseModuleTrial(module), day.ToString(Day, CultureInfo.InvariantCulture));
        Mark(() => marks.SetModuleTrial(module, day));
        logger.LogInformation("Module {Module}: the trial of {Days} days started", module, ModuleTrialDays);
        return await RefreshAsync();
    }

    /// <summary>
    /// What the license will come to after applying the key — without applying it: the key is checked as on
    /// entry and compared with the installed one.
    /// </summary>
    public async Task<KeyPreview> PreviewAsync(string text)
    {
        (LicenseKey key, bool becomes) = await CheckAsync(text);
        LicenseState state = Current ?? await RefreshAsync();
        LicenseKey? current = state.Key;
        return new KeyPreview(key, current, LicenseChanges.Between(current, key))
        {
            BecomesOrganization = becomes,
        };
    }

    /// <summary>
    /// Accepts the key after the checks. A mistake — an exception with the sentence. On success the state is
    /// read again and <see cref="Changed"/> is raised.
    /// </summary>
    public async Task<LicenseState> ApplyAsync(string text)
    {
        (LicenseKey key, bool becomes) = await CheckAsync(text);
        DateOnly date = DateOnly.FromDateTime(clock.Now);
        if (realDate.Today is { } real && date > real.AddDays(1))
        {
            date = real;
        }

        if (becomes)
        {
            await organizations.BecomeOrganizationAsync(key.Inn!);
            logger.LogInformation("License {License}: the private master became an organization, ИНН {Inn}", key.LicenseNumber, key.Inn);
        }

        // The cleanup of the trial data is offered once, at the very first key.
        FirstKeyEntered = string.IsNullOrWhiteSpace(await settings.GetAsync("License.Key"))
            && await settings.GetAsync("License.CleanupOffered") is null;
        if (FirstKeyEntered)
        {
            await settings.SetAsync("License.CleanupOffered", "1");
        }
        await settings.SetAsync("License.Key", text.Trim());
        string newest = NewestMark.Of(key).ToString();
        await settings.SetAsync("License.Newest", newest);
        Mark(() => marks.Newest = newest);
        DateOnly seen = Latest((DateOnly?)date, key.IssuedOn)!.Value;
        await settings.SetAsync("License.LastSeen", seen.ToString(Day, CultureInfo.InvariantCulture));
        Mark(() => marks.LastSeen = seen);
        logger.LogInformation(
            "License {License} key {Number} ({Version}) entered: {Edition} {Term}, {Email}",
            key.LicenseNumber, key.Number, key.KeyVersion, key.Edition, key.Term, key.Email);
        return await RefreshAsync();
    }

    /// <summary>
    /// The reading and the checks of the key, shared by the preview and the entry. Mistakes come with the sentence.
    /// Besides the key, returns whether it turns the private master into an organization.
    /// </summary>
    private async Task<(LicenseKey Key, bool BecomesOrganization)> CheckAsync(string text)
    {
        LicenseKey key;
        try
        {
            key = LicenseKeys.Read(text);
        }
        catch (LicenseException ex)
        {
            throw new ServiceException(ex.Message);
        }
        string? keyPc = await KeyPcAsync();
        Organization? organization = await organizations.GetAsync();

        // A key on an ИНН for the same license as the installed private key turns the master into an organization.
        bool becomes = key.Inn is not null && organization is { IsPrivate: true }
            && (Current ?? await RefreshAsync()).Key is { Inn: null } current && current.LicenseNumber == key.LicenseNumber;
        if (becomes)
        {
            organization = new Organization { Inn = key.Inn! };
        }
        KeyMisfit? misfit = Misfit(key, keyPc, organization);
        if (misfit is not null
            // A private «Мульти» key is accepted on a server base whose server computer is not known yet.
            && !(paths.IsServerBase && keyPc is null && key.Edition == LicenseEdition.Multi && key.Inn is null))
        {
            throw new ServiceException(misfit.Problem);
        }
        DateOnly today = DateOnly.FromDateTime(clock.Now);
        if (realDate.Today is { } real && today > real.AddDays(1))
        {
            today = real;
        }
        if (key.IsOverOn(today))
        {
            throw new ServiceException($"Срок этого ключа закончился {key.Until:dd.MM.yyyy} — нужен новый ключ.");
        }
        if (key.StaffLimit is { } limit)
        {
            await using AppDbContext db = await dbFactory.CreateDbContextAsync();
            int working = await db.Employees.CountAsync(e => e.IsActive);
            if (working > limit)
            {
                throw new ServiceException(
                    $"В программе работают {working} {RuWords.Plural(working, "сотрудник", "сотрудника", "сотрудников")}, а " +
                    $"{(key.Edition == LicenseEdition.Solo ? "«Соло»" : "этот ключ")} — до {limit}. " +
                    $"Снимите галочку «Работает» у лишних (Справочники → Сотрудники) или возьмите «Мульти». " +
                    $"Нужно больше компьютеров или сотрудников — напишите в поддержку.");
            }
        }
        NewestMark? newest = await NewestOfAsync(key.LicenseNumber);
        if (newest is not null && key.KeyVersion < newest.Version)
        {
            throw new ServiceException(
                $"Это прежний ключ лицензии № {key.LicenseNumber} — от {key.IssuedOn:dd.MM.yyyy}, а уже введён более новый — " +
                $"от {newest.IssuedOn:dd.MM.yyyy}. Нужный ключ — в последнем письме продавца.");
        }
        return (key, becomes);
    }

    /// <summary>
    /// The newest known key of this license — from the setting, from the registry mark and from the installed key.
    /// </summary>
    private async Task<NewestMark?> NewestOfAsync(int license)
    {
        var known = new List<NewestMark?>();
        known.Add(NewestMark.Parse(await settings.GetAsync("License.Newest")));
        known.Add(NewestMark.Parse(Mark(() => marks.Newest)));
        if (await settings.GetAsync("License.Key") is { Length: > 0 } raw)
        {
            try
            {
                known.Add(NewestMark.Of(LicenseKeys.Read(raw)));
            }
            catch (LicenseException)
            {
                // An unreadable key does not count.
            }
        }
        return known.OfType<NewestMark>().Where(m => m.License == license).MaxBy(m => m.Version);
    }

    /// <summary>
    /// A request to the seller: a new key, a renewal, add-on modules, the «Мульти» edition or a key on an ИНН
    /// (<paramref name="draft"/> — a draft that may lack the mail, the ИНН or the modules).
    /// </summary>
    /// <param name="action">What is asked for.</param>
    /// <param name="email">The mail the key is registered on; empty — the mail of the installed key.</param>
    /// <param name="phone">The phone; empty — the phone of the installed key.</param>
    /// <param name="term">The term of a new or renewed key.</param>
    /// <param name="version">The version of the program.</param>
    /// <param name="modules">The modules asked for.</param>
    /// <param name="draft">A draft of the request.</param>
    /// <param name="inn">The ИНН for a key on an ИНН.</param>
    /// <param name="name">The name of the organization for a key on an ИНН.</param>
    /// <exception cref="ServiceException">The request cannot be made; the reason is in the sentence.</exception>
    public async Task<LicenseRequest> RequestAsync(LicenseAction action, string? email, string? phone, KeyTerm? term,
        string? version, IReadOnlyList<string>? modules = null, bool draft = false, string? inn = null, string? name = null)
    {
        LicenseState state = Current ?? await RefreshAsync();
        LicenseKey? key = state.Key;
        if (action != LicenseAction.New && key is null)
        {
            throw new ServiceException("Лицензии ещё нет — сначала «Купить лицензию…».");
        }
        string? mail = LicenseRequest.NormalizeEmail(action != LicenseAction.New && string.IsNullOrWhiteSpace(email) ? key?.Email : email);
        if (mail is null)
        {
            if (!draft)
            {
                throw new ServiceException("Укажите почту — ключ будет зарегистрирован на неё и придёт на неё.");
            }
            mail = "";
        }
        Organization? savedOrganization = await organizations.GetAsync();
        bool wasPrivate = savedOrganization?.IsPrivate ?? false;
        if (action == LicenseAction.Multi && wasPrivate)
        {
            throw new ServiceException(SupportText);
        }
        LicenseEdition edition = action switch
        {
            LicenseAction.New => Editions.For(wasPrivate),
            LicenseAction.Multi or LicenseAction.ToInn => LicenseEdition.Multi,
            _ => key!.Edition,
        };
        if (action == LicenseAction.Multi && key!.Edition == LicenseEdition.Multi)
        {
            throw new ServiceException("Лицензия уже «Мульти».");
        }
        string? mailedInn = Inn.Normalize(inn);
        if (action == LicenseAction.ToInn)
        {
            if (key!.Inn is not null)
            {
                throw new ServiceException($"Лицензия уже на ИНН {key.Inn}.");
            }
            if (mailedInn is null && !draft)
            {
                throw new ServiceException("Укажите ИНН — 10 цифр у организации, 12 у ИП, как в документах из налоговой.");
            }
        }
        if (action == LicenseAction.New && edition == LicenseEdition.Solo && paths.IsServerBase)
        {
            throw new ServiceException("База на сервере (несколько компьютеров), а лицензия частного мастера — «Соло», на один компьютер. " +
                "Нужно больше компьютеров или сотрудников — напишите в поддержку.");
        }
        IReadOnlyList<string> screenModules = action switch
        {
            LicenseAction.New => LicenseModules.Known(modules),
            LicenseAction.AddModules => LicenseModules.Known(modules).Where(m => !key!.Has(m)).ToList(),
            _ => [],
        };
        if (action == LicenseAction.AddModules && screenModules.Count == 0 && !draft)
        {
            throw new ServiceException("Отметьте пакет дополнений — из тех, что ещё не куплены.");
        }
        string licensedPc = await KeyPcAsync() ?? throw new ServiceException("Ключ «Мульти» выдаётся на компьютер, где стоит сервер базы. Откройте программу на нём и сделайте заявку там (или откройте её там один раз — тогда заявку можно сделать здесь).");
        string? licensedInn = action == LicenseAction.ToInn ? mailedInn
            : savedOrganization is { IsPrivate: false } me && Inn.IsValid(me.Inn) ? me.Inn : null;
        string? ownerName = (action == LicenseAction.ToInn && !string.IsNullOrWhiteSpace(name)) switch
        {
            true => name!.Trim(),
            false when savedOrganization is { IsPrivate: true, OwnerName: { } owner } => savedOrganization.Name + " (" + owner + ")",
            _ => savedOrganization?.Name,
        };
        return new LicenseRequest(mail, PhoneFormatter.Format(string.IsNullOrWhiteSpace(phone) ? key?.Phone : phone), ownerName, licensedInn, edition, licensedPc, version,
            License: action == LicenseAction.New ? null : key!.LicenseNumber,
            Modules: screenModules.Count > 0 ? screenModules : null,
            Action: action,
            Term: action is LicenseAction.New or LicenseAction.Renew ? term ?? KeyTerm.ThreeMonths : null);
    }

    /// <summary>The first key was entered in this run and the cleanup has not been done yet.</summary>
    public bool FirstKeyEntered { get; private set; }

    /// <summary>
    /// Whether the trial data may be cleaned up now: the trial is over without a key, or the first key was just entered.
    /// </summary>
    public bool CleanupAllowed
        => Current is { Status: LicenseStatus.TrialOver, Key: null } || FirstKeyEntered;

    /// <summary>The cleanup is done or declined; it is not offered again.</summary>
    public async Task CleanupDoneAsync()
    {
        FirstKeyEntered = false;
        await settings.SetAsync("License.CleanupOffered", "1");
    }

    /// <summary>
    /// The code of the computer for the key (and for the request): for a server base — the computer of the server,
    /// otherwise this one. Null — the server computer is not known yet.
    /// </summary>
    public Task<string?> KeyPcCodeAsync() => KeyPcAsync();

    /// <summary>
    /// Код компьютера для ключа: для базы на сервере — код компьютера, где стоит сервер. Он запоминается,
    /// когда программа открыта на самом сервере, и читается из настроек на остальных компьютерах.
    /// </summary>
    private async Task<string?> KeyPcAsync()
    {
        if (!paths.IsServerBase)
        {
            return pc.Code;
        }
        if (HostsServer() && !(await settings.IsOfficePcAsync()))
        {
            if (await settings.GetAsync("License.ServerPc") != pc.Code)
            {
                await settings.SetAsync("License.ServerPc", pc.Code);
            }
            return pc.Code;
        }

        return await settings.GetAsync("License.ServerPc");
    }

    /// <summary>Whether the database server the program connects to runs on this computer.</summary>
    private bool HostsServer()
    {
        try
        {
            string host = new NpgsqlConnectionStringBuilder(paths.Server).Host ?? "";
            return host is "localhost" or "127.0.0.1" or "::1"
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Why the key does not fit.</summary>
    /// <param name="Problem">The sentence for the user.</param>
    /// <param name="OtherPc">The key was issued for another computer — the move period applies.</param>
    private sealed record KeyMisfit(string Problem, bool OtherPc = false);

    /// <summary>The newest key seen for a license: its number, version and issue day.</summary>
    private sealed record NewestMark(int License, int Version, DateOnly IssuedOn)
    {
        public static NewestMark Of(LicenseKey key) => new(key.LicenseNumber, key.KeyVersion, key.IssuedOn);

        public static NewestMark? Parse(string? text)
        {
            if (text?.Split('|') is [var license, var version, var issued]
                && int.TryParse(license, CultureInfo.InvariantCulture, out int number)
                && int.TryParse(version, CultureInfo.InvariantCulture, out int keyVersion)
                && DateOnly.TryParseExact(issued, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day))
            {
                return new NewestMark(number, keyVersion, day);
            }
            return null;
        }

        public override string ToString()
            => string.Create(CultureInfo.InvariantCulture, $"{License}|{Version}|{IssuedOn.ToString(Day, CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// The problem with the key against this computer and the requisites, or null when the key fits.
    /// </summary>
    private KeyMisfit? Misfit(LicenseKey key, string? keyPc, Organization? organization)
    {
        if (key.Edition == LicenseEdition.Solo && paths.IsServerBase)
        {
            return new KeyMisfit("Ключ «Соло» — для одного компьютера, а база на сервере: для нескольких компьютеров нужен ключ «Мульти».");
        }
        string? keyInn = key.Inn;
        KeyMisfit? misfit = keyInn is null
            ? organization is null || organization.IsPrivate ? keyPc is null
                    ? new KeyMisfit(
                        "Ключ «Мульти» проверяется по компьютеру, где стоит сервер базы: откройте программу на нём.")
                : key.PcCode != keyPc
                    ? new KeyMisfit(
                        paths.IsServerBase
                            ? $"Ключ выдан для компьютера {key.PcCode}, а сервер базы стоит на компьютере {keyPc}."
                            : $"Ключ выдан для компьютера {key.PcCode}, а код этого компьютера — {keyPc}.",
                        OtherPc: true)
                : null : new KeyMisfit($"Ключ лицензии № {key.LicenseNumber} — частного мастера (на компьютер), а в реквизитах — организация: для неё нужен ключ на ИНН {organization.Inn}.")
            : organization is null
                ? new KeyMisfit("Ключ выдан на ИНН " + keyInn + " — заполните реквизиты: Настройки → «Сервис и реквизиты».")
                : organization.IsPrivate
                    ? new KeyMisfit(
                        "Ключ выдан на ИНН " + keyInn + ", а в реквизитах — частный мастер без ИНН. " +
                        "Стали ИП или организацией — «Переоформить на ИНН…» во вкладке «Лицензия»: придёт ключ вашей лицензии на ИНН.")
                    : organization.Inn != keyInn
                        ? new KeyMisfit($"Ключ выдан на ИНН {keyInn}, а в реквизитах ИНН {organization.Inn}.")
                        : null;
        return misfit;
    }

    /// <summary>
    /// Начало переезда на компьютер с этим кодом: самый ранний день из настройки и из метки реестра,
    /// иначе сегодняшний. День запоминается в обоих местах.
    /// </summary>
    private async Task<DateOnly> MoveStartAsync(string code, DateOnly today)
    {
        string? text = await settings.GetAsync("License.Move");
        DateOnly start = Earliest(
                StoredMove(code, text),
                StoredMove(code, Mark(() => marks.Move)))
            ?? today;
        string marked = code + "|" + start.ToString(Day, CultureInfo.InvariantCulture);
        if (await settings.GetAsync("License.Move") != marked)
        {
            await settings.SetAsync("License.Move", marked);
        }
        if (Mark(() => marks.Move) != marked)
        {
            Mark(() => marks.Move = marked);
        }
        return start;
    }

    /// <summary>The move day from the setting or mark, if it moves to this code of a computer.</summary>
    private static DateOnly? StoredMove(string code, string? text)
    {
        if (text?.Split('|') is not { Length: 2 } parts || parts[0] != code)
        {
            return null;
        }
        return Parse(parts[1]);
    }

    /// <summary>Writes the day to the setting and to the registry mark where it differs.</summary>
    private async Task KeepAsync(
        string setting,
        DateOnly day,
        Func<ILicenseMarks, DateOnly?> get,
        Action<ILicenseMarks, DateOnly> set)
    {
        string text = day.ToString(Day, CultureInfo.InvariantCulture);
        if (await settings.GetAsync(setting) != text)
        {
            await settings.SetAsync(setting, text);
        }
        if (Mark(() => get(marks)) != day)
        {
            Mark(() => set(marks, day));
        }
    }

    /// <summary>Reads a registry mark; when the registry is not available, logs it and returns the default.</summary>
    private T? Mark<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            logger.LogWarning(ex, "The license marks in the registry are not available");
            return default;
        }
    }

    /// <summary>Writes a registry mark; when the registry is not available, logs it and goes on.</summary>
    private void Mark(Action write)
        => Mark<object>(() =>
        {
            write();
            return null;
        });

    /// <summary>The day in the settings format, or null.</summary>
    private static DateOnly? Parse(string? text)
        => DateOnly.TryParseExact(text, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day) ? day : null;

    /// <summary>The earliest of the known days, or null.</summary>
    private static DateOnly? Earliest(params DateOnly?[] days) => days.Where(d => d.HasValue).Min();

    /// <summary>The latest of the known days, or null.</summary>
    private static DateOnly? Latest(params DateOnly?[] days) => days.Where(d => d.HasValue).Max();
}
