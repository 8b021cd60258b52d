/*
 * Organization holds the legal and bank details of the working organization, with many fields
 * optional. PhoneDevice records a reception phone paired to the program, with pairing, last-seen
 * and revocation times and a token hash. Each title is built from Name.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Реквизиты организации, от имени которой ты работаешь.</summary>
[Caption("Реквизиты")]
public class Organization : EntityBase, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    [Caption("ИНН")]
    public string Inn { get; set; } = "";

    /// <summary>
    /// A flag for a private master; OwnerName below is a separate nullable field.
    /// </summary>
    [Caption("Частный мастер")]
    public bool IsPrivate { get; set; }

    [Caption("ФИО мастера")]
    public string? OwnerName { get; set; }

    [Caption("КПП")]
    public string? Kpp { get; set; }

    [Caption("ОГРН/ОГРНИП")]
    public string? Ogrn { get; set; }

    [Caption("Адрес")]
    public string Address { get; set; } = "";

    [Caption("Телефон")]
    public string Phone { get; set; } = "";

    [Caption("Email")]
    public string? Email { get; set; }

    [Caption("Руководитель")]
    public string? DirectorName { get; set; }

    [Caption("Должность руководителя")]
    public string? DirectorPosition { get; set; }

    [Caption("Главный бухгалтер")]
    public string? ChiefAccountantName { get; set; }

    [Caption("Дата ОГРН/ОГРНИП")]
    public DateTime? OgrnDate { get; set; }

    /// <summary>
    /// A VatMode value that sits beside the textual requisites.
    /// </summary>
    [Caption("НДС")]
    public VatMode VatMode { get; set; }

    [Caption("Банк")]
    public string? BankName { get; set; }

    [Caption("БИК")]
    public string? Bik { get; set; }

    [Caption("Расчётный счёт")]
    public string? SettlementAccount { get; set; }

    [Caption("Корр. счёт")]
    public string? CorrespondentAccount { get; set; }

    /// <summary>Имя файла с логотипом.</summary>
    [Caption("Логотип")]
    public string? LogoFileName { get; set; }

    [NotMapped] public string Title => Name;
}

/// <summary>Телефон приёмки, подключённый к программе.</summary>
[Caption("Телефон приёмки")]
public class PhoneDevice : EntityBase, IHasTitle
{
    [Caption("Телефон")]
    public string Name { get; set; } = "";

    /// <summary>Имя компьютера, куда подключён телефон, — только отображение.</summary>
    [Caption("Компьютер")]
    public string Pc { get; set; } = "";

    [Caption("Привязан")]
    public DateTime PairedAt { get; set; }

    /// <summary>
    /// Nullable and excluded from audit.
    /// </summary>
    [AuditIgnore]
    public DateTime? LastSeenAt { get; set; }

    /// <summary>
    /// Nullable, so a device can exist that has never been unpaired.
    /// </summary>
    [Caption("Отвязан")]
    public DateTime? RevokedAt { get; set; }

    /// <summary>Хэш одноразового кода. Не аудируется — секрет.</summary>
    [AuditIgnore]
    public string TokenHash { get; set; } = "";

    [NotMapped] public string Title => $"Телефон «{Name}»";
}
