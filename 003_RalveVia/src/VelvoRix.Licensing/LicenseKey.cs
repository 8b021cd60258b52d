namespace VelvoRix.Licensing;

/// <summary>
/// Лицензионный ключ: редакция, привязка по ИНН или к компьютеру,
/// срок, число сотрудников и дополнения.
/// </summary>
public sealed record LicenseKey(
    int Number,
    LicenseEdition Edition,
    string PcCode,
    string Email,
    string Phone,
    string Organization,
    DateOnly IssuedOn,
    DateOnly? Until,
    int? StaffLimit = null,
    string? Inn = null,
    IReadOnlyList<string>? Modules = null,
    int? License = null,
    int? Version = null)
{
    /// <summary>
    /// Номер лицензии; если его нет в ключе - номер ключа.
    /// </summary>
    public int LicenseNumber => License ?? Number;

    /// <summary>
    /// Версия формата ключа; если поля нет - единица.
    /// </summary>
    public int KeyVersion => Version ?? 1;

    /// <summary>
    /// Название редакции ключа.
    /// </summary>
    public string EditionName => NameOf(Edition);

    /// <summary>
    /// Сотрудники по лицензии.
    /// </summary>
    public string StaffText => StaffLimit is { } n ? $"не больше {n}" : "без ограничения";

    /// <summary>
    /// Включён ли ключом дополнительный модуль.
    /// </summary>
    public bool Has(string module) => Modules?.Contains(module) == true;

    /// <summary>
    /// По чему ключ привязан: по ИНН, а без ИНН - к компьютеру.
    /// </summary>
    public string Binding => Inn is null ? $"компьютер {PcCode}" : $"ИНН {Inn}";

    /// <summary>
    /// Название редакции.
    /// </summary>
    public static string NameOf(LicenseEdition edition) => edition == LicenseEdition.Multi ? "Мульти" : "Соло";

    /// <summary>
    /// Истекла ли лицензия к этой дате - бессрочная не истекает никогда.
    /// Последний день лицензия ещё действует.
    /// </summary>
    public bool IsOverOn(DateOnly day) => Until is { } until && day > until;

    /// <summary>
    /// До какого числа действует - бессрочная без даты.
    /// </summary>
    public string Term => Until is { } until ? $"до {until:dd.MM.yyyy}" : "бессрочно";
}
