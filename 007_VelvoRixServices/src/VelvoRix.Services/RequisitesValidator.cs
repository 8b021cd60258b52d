/*
 * Checks an organization's requisites and returns every problem as a message, rather than throwing
 * on the first one. Private owners need only an owner name, a name and a phone. Other
 * organizations need a name, an address, a phone and an INN that passes Inn.IsValid. KPP, OGRN,
 * BIK and both accounts are checked for digits and length only when they are filled.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Licensing;

namespace VelvoRix.Services;

/// <summary>
/// Проверка реквизитов организации перед сохранением в справочник.
/// Необязательные реквизиты проверяются, только если заполнены.
/// </summary>
public static class RequisitesValidator
{
    /// <summary>Ошибки по-русски; пустой список — реквизиты верны.</summary>
    public static List<string> Validate(Organization org)
    {
        var errors = new List<string>();
        // The early return means a private owner's INN and bank fields are never checked, whatever
        // they contain.
        if (org.IsPrivate)
        {
            if (string.IsNullOrWhiteSpace(org.OwnerName))
            {
                errors.Add("Укажите ваше ФИО.");
            }

            if (string.IsNullOrWhiteSpace(org.Name))
            {
                errors.Add("Укажите название сервиса или гаража.");
            }

            if (string.IsNullOrWhiteSpace(org.Phone))
            {
                errors.Add("Укажите телефон.");
            }

            return errors;
        }

        if (string.IsNullOrWhiteSpace(org.Name))
        {
            errors.Add("Укажите название организации.");
        }

        if (string.IsNullOrWhiteSpace(org.Address))
        {
            errors.Add("Укажите адрес.");
        }

        if (string.IsNullOrWhiteSpace(org.Phone))
        {
            errors.Add("Укажите телефон.");
        }

        // Никого не модерируем — только подсказываем, что в номере опечатка.
        if (string.IsNullOrWhiteSpace(org.Inn))
        {
            errors.Add("Укажите ИНН.");
        }
        else if (!IsValidInn(org.Inn))
        {
            errors.Add("ИНН неверный: 10 цифр для организации или 12 для ИП, с верной контрольной суммой.");
        }

        CheckDigits(org.Kpp, [9], "КПП должен состоять из 9 цифр.", errors);
        // OGRN accepts either of two lengths, so 13 or 15 digits pass, while 14 digits add the
        // error.
        CheckDigits(org.Ogrn, [13, 15], "ОГРН — 13 цифр, ОГРНИП — 15 цифр.", errors);
        CheckDigits(org.Bik, [9], "БИК должен состоять из 9 цифр.", errors);
        CheckDigits(org.SettlementAccount, [20], "Расчётный счёт должен состоять из 20 цифр.", errors);
        CheckDigits(org.CorrespondentAccount, [20], "Корр. счёт должен состоять из 20 цифр.", errors);
        return errors;
    }

    /// <summary>ИНН с верной контрольной суммой.</summary>
    public static bool IsValidInn(string inn) => Inn.IsValid(inn);

    /// <summary>
    /// A blank or whitespace-only value counts as absent and adds nothing. A failing value adds
    /// exactly one message, whether the fault is its length or its characters.
    /// </summary>
    private static void CheckDigits(string? value, int[] lengths, string error, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // char.IsAsciiDigit rejects spaces, dashes and non-ASCII digits. For example, a BIK such
        // as "04452522a" is nine characters long but still fails.
        if (!value.All(char.IsAsciiDigit) || !lengths.Contains(value.Length))
        {
            errors.Add(error);
        }
    }
}
