/*
 * Holds the print-form settings (logo bytes, terms text, copy count) and the starting work-order
 * number, which are edited in memory and stored only by Save. LoadAsync fills every property from
 * the settings and numbering services and clears the messages. Save checks the first number before
 * saving anything, then saves the settings, sets the number, and reloads so the screen shows what
 * was stored. Changing Logo also raises change notices for LogoImage and HasLogo. Preview opens
 * the print preview for the first order that the order service returns.
 */
using System.IO;
using System.Windows.Media.Imaging;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>Настройки печати: логотип и условия на бланке заказ-наряда.</summary>
public partial class PrintSettingsViewModel : ObservableObject, ILoadable
{
    private readonly PrintSettingsService _settings;
    private readonly WorkOrderService _orders;
    private readonly WorkOrderPrintService _print;
    private readonly OrderNumberService _numbers;

    public PrintSettingsViewModel(
        PrintSettingsService settings, WorkOrderService orders,
        WorkOrderPrintService print, OrderNumberService numbers)
    {
        _settings = settings;
        _orders = orders;
        _print = print;
        _numbers = numbers;
        FirstNumber = "1";
        // The Enumerable.Range(1, 10) call gives the copy counts 1 through 10.
        CopyChoices = Enumerable.Range(1, 10).ToList();
        Copies = 1;
    }

    /// <summary>Можно ли сейчас задать номер первого заказ-наряда.</summary>
    [ObservableProperty] public partial bool CanSetFirstNumber { get; set; }

    /// <summary>Номер первого заказ-наряда, с которого стартует нумерация.</summary>
    [ObservableProperty] public partial string FirstNumber { get; set; }

    /// <summary>Разбор номера первого: целое от 1 до 9 999 999.</summary>
    public static int ParseFirstNumber(string? text)
    {
        // A null becomes an empty string, which fails TryParse and throws. Removing ordinary and
        // non-breaking spaces lets grouped input such as "1 000" parse as 1000.
        var clean = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
        // Both bounds are inclusive. For example, "0" and "10000000" throw a ServiceException,
        // which Save shows in Error.
        if (!int.TryParse(clean, out var n) || n < 1 || n > 9999999)
            throw new ServiceException($"Номер первого заказ-наряда — целое число от 1 до {9999999:N0}.");
        return n;
    }

    public IReadOnlyList<int> CopyChoices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogoImage), nameof(HasLogo))]
    public partial byte[]? Logo { get; set; }

    [ObservableProperty] public partial string Terms { get; set; }

    [ObservableProperty] public partial int Copies { get; set; }
    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }

    public bool HasLogo => Logo is not null;

    public BitmapImage? LogoImage
    {
        get
        {
            // A new BitmapImage is built from the bytes on every read, so each change notice from
            // Logo decodes the image again.
            if (Logo is null) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;          // отпустить поток, не тянуть его дальше
                image.StreamSource = new MemoryStream(Logo);
                image.EndInit();
                image.Freeze();                                        // можно показывать без привязки к потоку
                return image;
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException)
            {
                return null;                                           // битая картинка — не роняем окно
            }
        }
    }

    public async Task LoadAsync()
    {
        var s = await _settings.GetAsync();
        Logo = s.Logo;
        Terms = s.Terms;
        Copies = s.Copies;

        // This flag decides whether Save parses and stores FirstNumber at all.
        CanSetFirstNumber = await _numbers.CanSetAsync();
        FirstNumber = (await _numbers.FirstAsync()).ToString();
        // Save sets Status after this reload, so its message is not cleared here.
        Error = Status = null;
    }

    [RelayCommand]
    private void ChooseLogo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Логотип для печати",
            Filter = "Картинки (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
        };
        if (dialog.ShowDialog() != true) return;

        var bytes = File.ReadAllBytes(dialog.FileName);
        // The limit is 2,097,152 bytes. A larger file leaves the current Logo unchanged.
        if (bytes.Length > 2 * 1024 * 1024)
        {
            Error = "Картинка больше 2 МБ — выберите поменьше.";
            return;
        }
        // The new logo stays in memory until Save stores it.
        Logo = bytes;
        Error = null;
        Status = "Логотип выбран — нажмите «Сохранить».";
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        Logo = null;
        Status = "Логотип убран — нажмите «Сохранить».";
    }

    [RelayCommand]
    private async Task Save()
    {
        // Номер первого проверяется до сохранения, чтобы при негодном номере не сохранить остальное.
        try
        {
            // When the number can't be set, the 0 is never used, because the SetFirstAsync call
            // below is skipped.
            int first = CanSetFirstNumber ? ParseFirstNumber(FirstNumber) : 0;
            await _settings.SaveAsync(new PrintSettings(Logo, Terms, Copies));
            // This call runs after the settings are saved. If it throws a ServiceException, the
            // settings are already stored and only Error reports it.
            if (CanSetFirstNumber) await _numbers.SetFirstAsync(first);
            // The reload brings back the stored values and the current CanSetFirstNumber, and it
            // clears Error.
            await LoadAsync();
            Status = "Сохранено.";
        }
        catch (ServiceException ex) { Error = ex.Message; Status = null; }
    }

    [RelayCommand]
    private async Task Preview()
    {
        // Пример по заказ-наряду, каким он будет напечатан (с настройками): первый по порядку.
        var existing = (await _orders.ListAsync(new WorkOrderFilter(DateTime.MinValue, DateTime.MaxValue)))
            .FirstOrDefault();
        if (existing is null)
        {
            Dialogs.Info("Пока нет ни одного заказ-наряда — пример показать не на чем.");
            return;
        }
        await PrintPreviewWindow.ShowAsync(_print, existing.Order.Id);
    }
}
