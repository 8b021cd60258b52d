using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace VelvoRix.Services.Printing;

/// <summary>
/// QR-код со ссылкой на бота в мессенджере для печатной формы заказ-наряда: клиент сканирует его и подписывается
/// на уведомления (когда машина будет готова, напоминания о записи).
/// </summary>
internal static class MessengerQr
{
    public static void Block(IContainer container, string link)
    {
        using var qr = new QRCoder.QRCodeGenerator();
        using var data = qr.CreateQrCode(link, QRCoder.QRCodeGenerator.ECCLevel.M);
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(8);

        container.Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(6).Row(row =>
        {
            row.ConstantItem(72).Height(72).Image(png).FitArea();
            row.RelativeItem().PaddingLeft(10).AlignMiddle().Column(c =>
            {
                c.Item().Text("Уведомления о машине — в МАКС").Bold().FontSize(10);
                c.Item().Text("Наведите камеру телефона на код и нажмите «Начать»: придёт сообщение, когда машина " +
                              "будет готова, и напоминания о записи. Отписаться — напишите «Стоп».").FontSize(8.5f);
            });
        });
    }
}
