namespace VelvoRix.Services.Printing;

/// <summary>
/// Настройки печатных форм заказ-наряда: логотип на бланке, собственные условия бланка и число копий.
/// Хранятся в настройках приложения.
/// </summary>
/// <param name="Logo">Логотип из файла — PNG/JPG/BMP/GIF, до 2 МБ; <c>null</c> — без логотипа.</param>
/// <param name="Terms">Условия, печатаемые на всех печатных формах вместо встроенных; <c>null</c> — типовые.</param>
/// <param name="Copies">Сколько экземпляров печатать сразу (1&#8211;10); по умолчанию — один.</param>
public sealed record PrintSettings(byte[]? Logo, string? Terms, int Copies)
{
    /// <summary>Без логотипа, типовые условия, один экземпляр.</summary>
    public static PrintSettings Default { get; } = new(null, null, 1);
}

public sealed class PrintSettingsService(SettingsService settings)
{
    /// <summary>Логотип не тяжелее 2 МБ.</summary>
    public const int MaxLogoBytes = 2 * 1024 * 1024;

    /// <summary>Наибольшее число экземпляров за одну печать.</summary>
    public const int MaxCopies = 10;

    public async Task<PrintSettings> GetAsync()
    {
        var logo = await settings.GetAsync("Print.Logo");
        var terms = await settings.GetAsync("Print.Terms");
        var copies = await settings.GetAsync("Print.Copies");

        byte[]? bytes = null;
        if (!string.IsNullOrEmpty(logo))
            try { bytes = Convert.FromBase64String(logo); } catch (FormatException) { }

        return new PrintSettings(bytes,
            string.IsNullOrWhiteSpace(terms) ? null : terms,
            int.TryParse(copies, out var n) && n is >= 1 and <= MaxCopies ? n : 1);
    }

    /// <summary>Сохранить; пустые логотип и условия сбрасывают их к типовым значениям.</summary>
    public async Task SaveAsync(PrintSettings value)
    {
        if (value.Copies is < 1 or > MaxCopies)
            throw new ServiceException($"Копий — от 1 до {MaxCopies}.");

        if (value.Logo is { } image)
        {
            if (image.Length > MaxLogoBytes)
                throw new ServiceException("Логотип слишком большой — нужна картинка до 2 МБ.");
            if (!IsImage(image))
                throw new ServiceException("Логотип — картинка в формате PNG, JPG, BMP или GIF.");
        }

        await settings.SetAsync("Print.Logo",
            value.Logo is null ? null : Convert.ToBase64String(value.Logo));
        await settings.SetAsync("Print.Terms",
            string.IsNullOrWhiteSpace(value.Terms) ? null : value.Terms.Trim());
        await settings.SetAsync("Print.Copies", value.Copies.ToString());
    }

    /// <summary>PNG / JPEG / BMP / GIF — по начальной сигнатуре, чтобы не подсунули произвольный файл.</summary>
    private static bool IsImage(byte[] bytes) =>
        bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })      // PNG
        || bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })         // JPEG
        || bytes.AsSpan().StartsWith("BM"u8)                                  // BMP
        || bytes.AsSpan().StartsWith("GIF8"u8);                               // GIF
}
