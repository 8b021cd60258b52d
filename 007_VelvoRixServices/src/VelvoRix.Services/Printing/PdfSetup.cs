using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Настройка QuestPDF: лицензия и шрифты печатных форм.
/// </summary>
internal static class PdfSetup
{
    static PdfSetup()
    {
        QuestPDF.Settings.License = LicenseType.Professional;

        // Оформление печатных форм — ОДНИ ШРИФТЫ ВО ВСЕХ ФОРМАХ. Системные Arial;
        // не нашли ни одного из них — печатаемся шрифтом по умолчанию.
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (string file in new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" })
        {
            string path = Path.Combine(fonts, file);
            if (!File.Exists(path)) continue;
            FontManager.RegisterFontFromFile(path);
            FontFamily = "Arial";
        }
    }

    /// <summary>Семейство всех печатных форм, если ОС его даёт;
    /// иначе <c>null</c> — тогда форма берёт шрифт по умолчанию.</summary>
    public static string? FontFamily { get; private set; }

    /// <summary>Обеспечить настройку до первого печатного документа. Сама регистрация — в
    /// статическом конструкторе, который выполняется при первом обращении к классу.</summary>
    public static void Ensure()
    {
    }

    /// <summary>Текст форм: единое семейство из <see cref="PdfSetup.FontFamily"/> (если есть).</summary>
    public static QuestPDF.Infrastructure.TextStyle Base(this TextStyle style, float size)
        => FontFamily is null ? style.FontSize(size) : style.FontFamily(FontFamily).FontSize(size);
}
