using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.PhoneLink;
using VelvoRix.Phone.Contracts;
using QRCoder;
using WpfApplication = System.Windows.Application;

namespace VelvoRix.App.Infrastructure;

/// <summary>Прослойка между телефонным сервером и WPF-интерфейсом: сервер сообщает о событиях не с UI-потока, поэтому всё переносится в поток интерфейса.</summary>
public sealed class PhoneLinkUi
{
    /// <summary>
    /// Null until assigned from outside this class, so readers must check it.
    /// </summary>
    public static PhoneLinkUi? Current { get; set; }

    public PhoneLinkServer Server { get; }
    public PhoneLinkStatus Status => Server.Status;
    public event EventHandler? Changed;
    public event EventHandler? CallsChanged;
    public event EventHandler? PhonePaired;
    /// <summary>Сервер сообщил об изменении данных — открытые экраны могут их перечитать.</summary>
    public event EventHandler? DataChanged;

    public PhoneLinkUi(PhoneLinkServer server)
    {
        Server = server;
        server.StatusChanged += () => OnUi(() => Changed?.Invoke(this, EventArgs.Empty));
        server.Paired += _ => OnUi(() => PhonePaired?.Invoke(this, EventArgs.Empty));
        // Inside one UI callback, the call toast is shown before CallsChanged handlers run.
        server.CallReported += (PhoneCall call, CallDto dto) => OnUi(() =>
        {
            IncomingCallToast.Report(call, dto);
            CallsChanged?.Invoke(this, EventArgs.Empty);
        });
        server.DataChanged += () => OnUi(() => DataChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Звонок через связанный телефон с окном звонка поверх указанного окна.</summary>
    public void Call(string number, string name, Window owner)
        => CallToast.Start(Server, number, name, owner);

    /// <summary>QR-код в виде PNG прямо из памяти: PngByteQRCode обходится без System.Drawing.Common.</summary>
    public static ImageSource? Qr(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // 8 is the pixel size of one QR module.
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not read
        // afterwards. Freeze makes the image usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// BeginInvoke queues the action and returns, so the server thread never waits for the UI. When
    /// there is no Application, as at shutdown, the event is dropped.
    /// </summary>
    private static void OnUi(Action action)
        => WpfApplication.Current?.Dispatcher.BeginInvoke(action);
}
