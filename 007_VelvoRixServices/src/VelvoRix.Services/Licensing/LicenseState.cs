namespace VelvoRix.Services.Licensing;

using VelvoRix.Licensing;
using VelvoRix.Services.Documents;

/// <summary>The licence state of this workplace at a given date, together with the texts the
/// user interface shows for it (title, banner, refusal, short line).</summary>
public sealed record LicenseState
{
    /// <summary>Creates the state; <see cref="Modules"/> starts empty.</summary>
    public LicenseState(LicenseStatus Status,
                        DateOnly Today,
                        DateOnly TrialEnds,
                        LicenseKey? Key,
                        string KeyPc,
                        string Problem,
                        bool ClockBehind,
                        DateOnly? MoveEnds = null)
    {
        this.Status     = Status;
        this.Today      = Today;
        this.TrialEnds  = TrialEnds;
        this.Key        = Key;
        this.KeyPc      = KeyPc;
        this.Problem    = Problem;
        this.ClockBehind = ClockBehind;
        this.MoveEnds   = MoveEnds;
    }

    public void Deconstruct(out LicenseStatus Status,
                            out DateOnly Today,
                            out DateOnly TrialEnds,
                            out LicenseKey? Key,
                            out string KeyPc,
                            out string Problem,
                            out bool ClockBehind,
                            out DateOnly? MoveEnds)
    {
        Status      = this.Status;
        Today       = this.Today;
        TrialEnds   = this.TrialEnds;
        Key         = this.Key;
        KeyPc       = this.KeyPc;
        Problem     = this.Problem;
        ClockBehind = this.ClockBehind;
        MoveEnds    = this.MoveEnds;
    }

    /// <summary>The overall licence status.</summary>
    public LicenseStatus                Status      { get; init; }

    /// <summary>The date of this computation.</summary>
    public DateOnly                     Today       { get; init; }

    /// <summary>The last day of the trial (inclusive).</summary>
    public DateOnly                     TrialEnds   { get; init; }

    /// <summary>The licence key; null — no key.</summary>
    public LicenseKey?                  Key         { get; init; }

    /// <summary>The identifier of this computer.</summary>
    public string                       KeyPc       { get; init; }

    /// <summary>A brief description of the licence problem, used in the refusal text.</summary>
    public string                       Problem     { get; init; }

    /// <summary>Whether the system clock was found to be set back.</summary>
    public bool                         ClockBehind { get; init; }

    /// <summary>The last day a key issued for another computer still works here; null — none.</summary>
    public DateOnly?                    MoveEnds    { get; init; }

    /// <summary>Whether the program accepts changes to the data; otherwise it only shows and prints.</summary>
    public bool                         CanWrite    =>
        Status is LicenseStatus.Trial or LicenseStatus.Moving or LicenseStatus.Active;

    /// <summary>The states of the individual modules; empty by default.</summary>
    public IReadOnlyList<ModuleState>   Modules     { get; init; } = [];

    /// <summary>The state of the named module; null — the module is not listed.</summary>
    public ModuleState? Module(string module) =>
        Modules.FirstOrDefault(m => m.Module.Id == module);

    /// <summary>How many days left until the end of the period of the <see cref="LicenseStatus.Moving"/>.</summary>
    public int    MoveDaysLeft  => MoveEnds is { } end ? Math.Max(0, end.DayNumber - Today.DayNumber + 1) : 0;

    /// <summary>How many whole days are left of the trial (today included).</summary>
    public int    TrialDaysLeft => Math.Max(0, TrialEnds.DayNumber - Today.DayNumber + 1);

    /// <summary>How many whole days are left until the end of a key's term (today included); null — there
    /// is no key or the key has no end date.</summary>
    public int?   KeyDaysLeft   =>
        Key?.Until is { } until ? Math.Max(0, until.DayNumber - Today.DayNumber + 1) : null;

    /// <summary>The number of days with the Russian plural form of "day".</summary>
    public static string Days(int days) => $"{days} {RuWords.Plural(days, "день", "дня", "дней")}";

    /// <summary>The title of the licence state.</summary>
    public string Title => Status switch
    {
        LicenseStatus.Trial =>
            $"Пробный период: осталось {Days(TrialDaysLeft)}",
        LicenseStatus.TrialOver =>
            "Пробный период закончился",
        LicenseStatus.Active =>
            $"Лицензия № {Key!.LicenseNumber} · «{Key.EditionName}» — {Key.Term}",
        LicenseStatus.Moving =>
            $"Ключ переезжает на этот компьютер: осталось {Days(MoveDaysLeft)}",
        LicenseStatus.Ended =>
            $"Срок лицензии закончился {Key!.Until:dd.MM.yyyy}",
        _ =>
            "Ключ не подходит к этому компьютеру",
    };

    /// <summary>The message explaining why changes are not saved: the trial is over, the key's term
    /// is over, or the key does not fit. Null — there is no refusal.</summary>
    public string? Refusal => Status switch
    {
        LicenseStatus.TrialOver =>
            $"Пробный период закончился {TrialEnds:dd.MM.yyyy}: программа только показывает и печатает, изменения не сохраняются. " +
            "Введите ключ: Настройки → «Лицензия».",
        LicenseStatus.Ended =>
            $"Срок лицензии закончился {Key!.Until:dd.MM.yyyy}: программа только показывает и печатает, изменения не сохраняются. " +
            "Введите новый ключ: Настройки → «Лицензия».",
        LicenseStatus.Misfit =>
            $"{Problem} Программа только показывает и печатает, изменения не сохраняются. Настройки → «Лицензия».",
        _ => null,
    };

    /// <summary>The banner text: the end of the trial drawing near, a key being moved from another
    /// computer, the end of a key's term drawing near, or the refusal. Null — nothing to warn about.</summary>
    public string? Banner
    {
        get
        {
            if (Status == LicenseStatus.Trial && TrialDaysLeft <= 7)
                return $"Пробный период: осталось {Days(TrialDaysLeft)} (до {TrialEnds:dd.MM.yyyy} " +
                       "включительно). Потом программа будет только показывать и печатать — введите ключ.";

            if (Status == LicenseStatus.Moving)
                return $"Ключ лицензии № {Key!.LicenseNumber} выдан для другого компьютера. " +
                       $"Здесь он работает ещё {Days(MoveDaysLeft)} " +
                       $"(до {MoveEnds:dd.MM.yyyy} включительно) — отправьте заявку на перенос: " +
                       "Настройки → «Лицензия».";

            if (Status == LicenseStatus.Active && KeyDaysLeft is { } left and <= 10)
                return $"Лицензия до {Key!.Until:dd.MM.yyyy} — осталось {Days(left)}. " +
                       "Продлите её, чтобы программа не перешла в режим просмотра.";

            return Refusal;
        }
    }

    /// <summary>True — the banner reports that changes are not allowed.</summary>
    public bool BannerIsStop => !CanWrite;

    /// <summary>A short status line; null for an active licence.</summary>
    public string? Short => Status switch
    {
        LicenseStatus.Trial  => "Пробный период · ещё " + Days(TrialDaysLeft),
        LicenseStatus.Moving => "Перенос ключа · ещё " + Days(MoveDaysLeft),
        LicenseStatus.Active => null,
        _                    => "Только просмотр и печать",
    };
}
