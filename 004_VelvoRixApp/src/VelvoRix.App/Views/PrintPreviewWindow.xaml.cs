/*
 * Shows a modal window that previews a prepared document's pages as PNG images and sends those
 * same images to a Windows printer, or saves the document's own PDF. ShowAsync builds the document
 * through a supplied factory; on ServiceException it shows a warning and opens nothing. Once the
 * window has loaded, pages are rendered off the UI thread at screen resolution, and then the
 * printer and copies lists are filled. Printing renders the pages again at printer resolution and
 * wraps each one in an A4 FixedPage. The resulting FixedDocument goes either straight to a queue
 * writer or through the system print dialog, and the printer used is saved under "Print.Printer".
 */
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Serialization;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Printing;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.Views;

/// <summary>
/// Окно печати и просмотра в одном: каждый лист — той же PNG-картинкой, что
/// печатается, подобранный принтер и кнопка «Печатать» — без лишнего второго
/// диалога. «Настройки принтера…» остаётся запасным выходом для всего, что
/// принтер сам умеет (двусторонняя печать, лотки…).
/// </summary>
public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Pages are rendered twice: ScreenDpi for the preview images and PrinterDpi for the images
    /// actually printed.
    /// </summary>
    private const int ScreenDpi = 110, PrinterDpi = 300;

    private readonly PrintedDocument _document;

    private PrintPreviewWindow(PrintedDocument document)
    {
        InitializeComponent();
        _document = document;
        Title = "Печать: " + document.Title;
        Heading.Text = document.Title;
        // Caps the height at 980, or at the work area less a 16-unit margin, so the window fits on
        // small screens.
        Height = Math.Min(980, SystemParameters.WorkArea.Height - 16);
        // Rendering waits for Loaded, so the window and its loading indicator appear before the
        // pages are ready.
        Loaded += async (_, _) => await ShowPagesAsync();
    }

    /// <summary>Готовит бумажку у сервиса печати и показывает её этим же окном.</summary>
    public static Task ShowAsync(WorkOrderPrintService print, int orderId) =>
        ShowAsync(() => print.CreateAsync(orderId));

    /// <summary>То же — для печати любого другого документа.</summary>
    public static async Task ShowAsync(Func<Task<PrintedDocument>> create)
    {
        PrintedDocument document;
        try
        {
            // Only ServiceException is turned into a warning here; any other exception from the
            // factory reaches the caller.
            document = await create();
        }
        catch (ServiceException ex)
        {
            Dialogs.Warning(ex.Message);
            return;
        }

        DocumentWindow.Over(new PrintPreviewWindow(document)).ShowDialog();
    }

    // ------------------------------------------------------------------ страницы

    private static readonly Size A4 = new(793.7007874015749, 1122.5196850393702);

    /// <summary>Бумажный лист приложения — тот же, что у сервиса печати.</summary>
    private Size Sheet => _document.Landscape ? new Size(A4.Height, A4.Width) : A4;

    private async Task ShowPagesAsync()
    {
        // Task.Run keeps PNG rendering off the UI thread; the result is a list of PNG byte arrays,
        // one per page.
        var pages = await Task.Run(() => _document.ToImages(ScreenDpi));
        Pages.ItemsSource = pages.Select(Bitmap).ToList();
        Loading.Visibility = Visibility.Collapsed;

        StatusText.Text = pages.Count == 1 ? "1 страница" : $"Страниц: {pages.Count}";
        StatusText.Foreground = (Brush)FindResource("MutedTextBrush");
        // Print and PDF become available only once the pages exist; Print can be enabled before a
        // printer is chosen, in which case OnPrint asks for one.
        PrintButton.IsEnabled = PdfButton.IsEnabled = true;
        await FillPrintersAsync();
    }

    private static SettingsService Settings =>
        App.Services.GetRequiredService<SettingsService>();

    // ------------------------------------------------------------------ принтер

    private async Task FillPrintersAsync()
    {
        // Copies are limited to 1–10, and the document's own count is clamped into that range,
        // e.g. 0 → 1 and 25 → 10.
        CopiesBox.ItemsSource = Enumerable.Range(1, 10).ToList();
        CopiesBox.SelectedItem = Math.Clamp(_document.Copies, 1, 10);
        try
        {
            var names = PrinterNames();
            // The saved name can be null, or can name a printer that is no longer listed; the
            // fallbacks below handle both cases.
            var saved = await Settings.GetAsync("Print.Printer");

            string? usual = null;
            try
            {
                // The default queue is disposed at once; only its full name is kept for matching.
                using var queue = LocalPrintServer.GetDefaultPrintQueue();
                usual = queue.FullName;
            }
            catch (PrintSystemException)
            {
                // Принтера по умолчанию может и не быть.
            }

            PrinterBox.ItemsSource = names;
            // Preference order is the last printer used, then the Windows default, then the first
            // name alphabetically; with an empty list this leaves nothing selected.
            PrinterBox.SelectedItem = names.FirstOrDefault(n => n == saved)
                                      ?? names.FirstOrDefault(n => n == usual)
                                      ?? names.FirstOrDefault();
            if (names.Count == 0)
                Problem("В Windows нет ни одного принтера — можно сохранить PDF.");
        }
        catch (PrintSystemException ex)
        {
            // Без списка — только сохранение PDF; её печатать умеет любой просмотрщик.
            Serilog.Log.Warning(ex, "Printers are not listed");
            // Failing to list printers leaves PDF saving as the only option and shows the reason
            // in the status line.
            Problem("Не удалось получить список принтеров: " + ex.Message);
        }
    }

    /// <summary>Имена очередей: локальных принтеров и подключённых сетевых.</summary>
    private static List<string> PrinterNames()
    {
        // Each enumerated queue is disposed as soon as its name has been read; only the strings
        // leave this method.
        using var server = new LocalPrintServer();
        var names = new List<string>();
        foreach (var queue in server.GetPrintQueues(
                     new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            using (queue)
                names.Add(queue.FullName);

        // Distinct drops a name that appears twice across the Local and Connections enumerations;
        // sorting ignores case in the current culture.
        return names.Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Открывает очередь Windows по полному имени. Остальные найденные очереди
    /// сразу освобождаются.
    /// </summary>
    private static PrintQueue? FindQueue(LocalPrintServer server, string fullName)
    {
        // Keeps the first queue whose name matches exactly, with a case-sensitive comparison; the
        // caller owns that queue and disposes it. Returns null when nothing matches.
        PrintQueue? found = null;
        foreach (var queue in server.GetPrintQueues(new[]
                 { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            if (found == null && queue.FullName == fullName)
                found = queue;
            else
                queue.Dispose();
        return found;
    }

    // ------------------------------------------------------------------ печать

    private int ChosenCopies =>
        CopiesBox.SelectedItem is int n ? n : Math.Max(1, _document.Copies);

    /// <summary>
    /// Shows an error in the status line using the error brush; success and progress messages set
    /// their own brushes.
    /// </summary>
    private void Problem(string text)
    {
        StatusText.Foreground = (Brush)FindResource("ErrorBrush");
        StatusText.Text = text;
    }

    /// <summary>
    /// Печатает выбранным принтером (с учётом копий) без второго окна: собственный
    /// PrintTicket со стандартным А4 и нужной ориентацией.
    /// </summary>
    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        // No selection, for example when no printers were found, stops here before anything is
        // rendered.
        if (PrinterBox.SelectedItem is not string printer)
        {
            Problem("Выберите принтер.");
            return;
        }

        // Copies are read on the UI thread before the send callback is built.
        var copies = ChosenCopies;
        await PrintAsync(printer, copies, document =>
        {
            // The callback runs synchronously inside PrintAsync on the UI thread. A vanished
            // printer throws PrintQueueException, which is a PrintSystemException and is therefore
            // reported by PrintAsync's handler.
            using var server = new LocalPrintServer();
            using var queue = FindQueue(server, printer)
                              ?? throw new PrintQueueException(
                                  $"Принтера «{printer}» больше нет в Windows.");

            // Настройки ЭТОГО принтера — как их задавали в «Настройках принтера…»
            var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            // The queue's own ticket is cloned so it stays untouched; only copies, paper size and
            // orientation are overridden, and duplex, tray and similar settings are kept.
            var adjusted = ticket.Clone();
            adjusted.CopyCount = copies;
            adjusted.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            adjusted.PageOrientation = _document.Landscape
                ? PageOrientation.Landscape
                : PageOrientation.Portrait;

            // The driver merges the overrides onto the base ticket and may change values it can't
            // honour, such as a copy count above its limit. That is why the validated ticket is
            // the one used.
            var validated = queue.MergeAndValidatePrintTicket(ticket, adjusted);
            var printTicket = validated.ValidatedPrintTicket;

            PrintQueue.CreateXpsDocumentWriter(queue).Write(document.DocumentPaginator, printTicket);
            // Reports the copy count the driver accepted, falling back to the requested count when
            // the ticket leaves it unset.
            return printTicket.CopyCount ?? copies;
        });
    }

    /// <summary>
    /// Запасной путь: системное окно принтера со всем, что он сам умеет
    /// (двусторонняя печать, лоток, сортировка). Размер бумаги в нём по-прежнему А4 —
    /// страницы уже готовы. Выбранный принтер в нём уже отмечен.
    /// </summary>
    private async void OnPrinterSettings(object sender, RoutedEventArgs e)
    {
        // Page ranges are switched off in the dialog, so the whole document is always printed.
        var dialog = new PrintDialog { UserPageRangeEnabled = false };
        using var server = new LocalPrintServer();

        // If the chosen printer can't be found, the dialog keeps its own default queue.
        if (PrinterBox.SelectedItem is string chosen &&
            FindQueue(server, chosen) is { } queue)
            dialog.PrintQueue = queue;

        // The dialog opens preset to the chosen copies, A4 and the document's orientation; the
        // user can still change them.
        dialog.PrintTicket.CopyCount = ChosenCopies;
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        dialog.PrintTicket.PageOrientation = _document.Landscape
            ? PageOrientation.Landscape
            : PageOrientation.Portrait;

        // Cancelling the dialog prints nothing and saves no printer.
        if (dialog.ShowDialog() != true)
            return;

        // The printer name comes from the dialog, so if the user switched printers there, that
        // printer is the one remembered.
        await PrintAsync(dialog.PrintQueue!.FullName,
            dialog.PrintTicket.CopyCount ?? 1,
            document =>
            {
                // PrintDocument uses the dialog's queue and ticket, including the options changed
                // in the dialog.
                dialog.PrintDocument(document.DocumentPaginator, _document.Title);
                return dialog.PrintTicket.CopyCount ?? 1;
            });
    }

    /// <summary>
    /// Страницы — теми же PNG, что в просмотре. <paramref name="send"/> получает готовый
    /// <see cref="FixedDocument"/> и возвращает число отправленных копий.
    /// </summary>
    private async Task PrintAsync(string printer, int copies, Func<FixedDocument, int> send)
    {
        // Only the print button is disabled while sending; PDF saving stays available.
        PrintButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("MutedTextBrush");
        StatusText.Text = "Отправляю на принтер…";

        try
        {
            // Renders again at printer resolution rather than reusing the preview images.
            var pages = await Task.Run(() => _document.ToImages(PrinterDpi));

            var document = new FixedDocument();
            var sheet = Sheet;
            // Sizes are in 1/96-inch units: the A4 constant is 210 × 297 mm, e.g. 210 / 25.4 × 96
            // ≈ 793.7, with width and height swapped for landscape.
            document.DocumentPaginator.PageSize = sheet;
            foreach (var png in pages)
            {
                var bitmap = Bitmap(png);

                // Картинка, повёрнутая не так, как лист, разворачивается на 90°.
                var source = (BitmapSource)bitmap;
                // A square image counts as portrait. For example, a 2480×3508 portrait image on a
                // landscape sheet is rotated to 3508×2480; a landscape image on a landscape sheet
                // is left as it is.
                var landscape = bitmap.PixelWidth > bitmap.PixelHeight;
                if (landscape != sheet.Width > sheet.Height)
                {
                    var turned = new TransformedBitmap(source, new RotateTransform(90));
                    // Freezing makes the rotated bitmap read-only and cheaper for WPF to render.
                    turned.Freeze();
                    source = turned;
                }

                // Uniform stretch fills the sheet while keeping the image's proportions; if the
                // aspect ratios differ, the leftover space stays blank.
                var page = new FixedPage { Width = sheet.Width, Height = sheet.Height };
                page.Children.Add(new Image
                {
                    Source = source,
                    Width = sheet.Width,
                    Height = sheet.Height,
                    Stretch = Stretch.Uniform,
                });
                // PageContent takes its FixedPage only through IAddChild.
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                document.Pages.Add(content);
            }

            // Any exception from send, including one from the printer callback, falls into the
            // handler below.
            var sent = send(document);

            // Выбранный принтер запоминается.
            await Settings.SetAsync("Print.Printer", printer);

            // The copy count shown is the one the callback reports, which can differ from the
            // count requested.
            StatusText.Foreground = (Brush)FindResource("SuccessBrush");
            StatusText.Text = $"Отправлено на принтер «{printer}» ({sent} экз.).";
        }
        catch (Exception ex) when (ex is PrintSystemException
                                       or InvalidOperationException
                                       or IOException)
        {
            Serilog.Log.Warning(ex, "Printing to {Printer} failed", printer);
            Problem($"Не удалось напечатать на «{printer}»: " + ex.Message);
        }
        finally
        {
            // The print button is re-enabled whether sending succeeded or failed.
            PrintButton.IsEnabled = true;
        }
    }

    // ------------------------------------------------------------------ PDF и окно

    private void OnSavePdf(object sender, RoutedEventArgs e)
    {
        // Invalid file-name characters are removed by splitting on them and joining the pieces,
        // e.g. "Order 1/2" becomes "Order 12.pdf".
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Сохранить в PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = string.Concat(_document.Title.Split(Path.GetInvalidFileNameChars())) + ".pdf",
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // The PDF is built and written synchronously on the UI thread, and write errors are not
        // caught here.
        File.WriteAllBytes(dialog.FileName, _document.ToPdf());
        StatusText.Foreground = (Brush)FindResource("SuccessBrush");
        StatusText.Text = "Сохранено: " + dialog.FileName;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// With OnLoad caching the PNG is decoded during EndInit, so the stream is not needed
    /// afterwards. Freezing makes the image read-only and usable from any thread.
    /// </summary>
    private static BitmapImage Bitmap(byte[] png)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
