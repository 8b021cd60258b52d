using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure;

/// <summary>Один шрифт на все экраны — из ресурсов сборки.</summary>
public static class AppFonts
{
    // база для относительного пути к шрифтам
    private static readonly Uri FontsBase =
        new("pack://application:,,,/VelvoRix;component/");

    /// <summary>
    /// The "#VelvoRix UI" fragment is the family name looked up among the fonts under Assets/Fonts,
    /// resolved against FontsBase.
    /// </summary>
    public static readonly FontFamily Ui = new(FontsBase, "./Assets/Fonts/#VelvoRix UI");

    // числа и коды (артикул, суммы, номера) — тем же шрифтом
    public static readonly FontFamily Numbers = Ui;

    /// <summary>
    /// Назначает семейство шрифта по умолчанию глобально.
    /// </summary>
    public static void Register()
    {
        // OverrideMetadata throws if a type is overridden twice, so Register must run only once
        // per process and before these types are used.
        TextElement.FontFamilyProperty.OverrideMetadata(
            typeof(TextElement), new FrameworkPropertyMetadata(Ui));

        // TextBlock gets its own override because its own default would otherwise win over the
        // TextElement one.
        TextBlock.FontFamilyProperty.OverrideMetadata(
            typeof(TextBlock), new FrameworkPropertyMetadata(Ui));

        // окна, подсказки и меню — у подсказок и меню свои всплывающие окна, от Window они не наследуют
        Control.FontFamilyProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(Ui, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));
        Control.FontFamilyProperty.OverrideMetadata(typeof(ToolTip),
            new FrameworkPropertyMetadata(Ui, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));
        Control.FontFamilyProperty.OverrideMetadata(typeof(ContextMenu),
            new FrameworkPropertyMetadata(Ui, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));
    }
}
