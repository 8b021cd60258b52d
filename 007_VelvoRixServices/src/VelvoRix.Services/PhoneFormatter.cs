namespace VelvoRix.Services;

/// <summary>Телефон в общий вид: «8(912)333-11-11» → «+7 912 333-11-11».</summary>
/// <remarks>
/// Российского номера на входе быть не обязано: номера с чужим кодом страны
/// уходят как есть.
/// </remarks>
public static class PhoneFormatter
{
    /// <summary>null — вход пустой.</summary>
    public static string? Format(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;

        var raw = phone.Trim();

        // Буквы — это не номер (имя, надпись): оставляем как есть.
        if (raw.Any(char.IsLetter)) return raw;

        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());

        if (digits.Length == 11 && digits[0] is '7' or '8')     // Россия, 8 — старый вид написания
            digits = digits[1..];
        else if (digits.Length != 10 || raw.StartsWith('+'))     // чужой код страны — не трогаем
            return raw;

        return $"+7 {digits[..3]} {digits.Substring(3, 3)}-{digits.Substring(6, 2)}-{digits[8..]}";
    }
}
