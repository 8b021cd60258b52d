using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Сторона документа — продавец, покупатель, грузоотправитель.
/// Собирается из организации или из клиента.
/// </summary>
public sealed record DocumentParty(
    PartyKind Kind,
    string Name,
    string? Inn,
    string? Kpp,
    string? Address)
{
    public string? Phone { get; init; }
    public string? Email { get; init; }

    // Реквизиты счёта: в шапке счёта и в платёжке. У клиента пустые.
    public string? BankName { get; init; }
    public string? Bik { get; init; }

    /// <summary>Расчётный счёт.</summary>
    public string? Account { get; init; }

    public string? CorrAccount { get; init; }

    // Заполняются только из организации.
    public string? Ogrn { get; init; }
    public DateTime? OgrnDate { get; init; }

    /// <summary>ФИО из Name — у всех, кроме юрлица.</summary>
    public PersonName? Person => Kind != PartyKind.Company ? PersonName.Parse(Name) : null;

    /// <summary>«ИНН/КПП» через наклонную; без КПП — один ИНН, без ИНН — прочерк.</summary>
    public string InnKpp => string.IsNullOrWhiteSpace(Inn) ? "—"
        : string.IsNullOrWhiteSpace(Kpp) ? Inn! : $"{Inn}/{Kpp}";

    /// <summary>
    /// Строка реквизитов под именем — на шапках/чеках, где места не жалко.
    /// С bank — ещё и банковские реквизиты, если указан счёт.
    /// </summary>
    public string Details(bool bank = false)
    {
        var parts = new List<string> { Name };
        if (!string.IsNullOrWhiteSpace(Inn))
        {
            parts.Add((string.IsNullOrWhiteSpace(Kpp) ? "ИНН " : "ИНН/КПП ") + InnKpp);
        }

        parts.Add(Address!);
        if (!string.IsNullOrWhiteSpace(Phone)) { parts.Add("тел. " + Phone); }

        if (bank && !string.IsNullOrWhiteSpace(Account))
        {
            parts.Add($"р/с {Account} в {BankName}, БИК {Bik}, к/с {CorrAccount}");
        }

        return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Из организации. Двенадцатизначный ИНН — у предпринимателя.
    /// </summary>
    public static DocumentParty From(Data.Entities.Organization org) => new(
        org.Inn.Length == 12 ? PartyKind.Entrepreneur : PartyKind.Company,
        org.Name,
        org.Inn,
        org.Kpp,
        org.Address)
    {
        Phone = org.Phone,
        Email = org.Email,
        BankName = org.BankName,
        Bik = org.Bik,
        Account = org.SettlementAccount,
        CorrAccount = org.CorrespondentAccount,
        Ogrn = org.Ogrn,
        OgrnDate = org.OgrnDate,
    };

    /// <summary>
    /// Из клиента. Пустые поля отдаются как null.
    /// </summary>
    public static DocumentParty From(Data.Entities.Client client) => new(
        client.Type == Data.Entities.ClientType.Person ? PartyKind.Person
            : (client.Inn?.Trim().Length == 12 ? PartyKind.Entrepreneur : PartyKind.Company),
        client.Name,
        Clean(client.Inn),
        Clean(client.Kpp),
        Clean(client.Address))
    {
        Phone = Clean(client.Phone),
        Email = Clean(client.Email),
    };

    // Пустые и пробельные значения наружу не отдаём.
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
