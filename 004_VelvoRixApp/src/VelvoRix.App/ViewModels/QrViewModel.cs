/*
 * Shows a fixed link as a QR code image beside a hint, in an editor dialog that cannot be
 * cancelled and whose submit does nothing.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;

namespace VelvoRix.App.ViewModels;

public sealed class QrViewModel : EditorViewModel
{
    string title;
    string link;
    string hint;
    public QrViewModel(string title, string link, string hint)
    {
        this.title = title;
        this.link = link;
        this.hint = hint;
        // The image is rendered once here.
        Image = Qr(link);
    }
    public override string Title => title;
    public override string SubmitCaption => "Готово";
    public override bool CanCancel => false;
    public string Link => link;
    public string Hint => hint;
    public BitmapImage Image { get; }

    static BitmapImage Qr(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Renders each QR module as a 10-pixel square and returns PNG bytes.
        var png = new PngByteQRCode(data).GetGraphic(10);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap no longer needs it.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        // Freezing makes the bitmap immutable and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }

    protected override Task SaveAsync() => Task.CompletedTask;
}
