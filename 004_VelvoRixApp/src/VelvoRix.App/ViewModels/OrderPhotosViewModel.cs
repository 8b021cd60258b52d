/*
 * Shows the photos of one work order as a thumbnail list with one enlarged picture, and lets the
 * user open, delete or add JPEG files. CreateAsync loads the list through ReloadAsync, and each
 * change of Selected starts ShowLargeAsync to read the full image. Add, Open and Delete run
 * through RunAsync, which turns service and file errors into Error text; Add and Delete then
 * reload the list, so closing the dialog has nothing left to save.
 */
using System.IO;
using System.Windows.Media.Imaging;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Photos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Фотофиксация одного наряда — снимки машины при приёмке: «Панель приборов» и
/// повреждения. Снимки можно открыть, удалить, а в непроведённый наряд — добавить с ПК.</summary>
public partial class OrderPhotosViewModel : EditorViewModel
{
    private readonly OrderPhotoService _photos;
    private readonly LicenseGate _license;
    private readonly int _orderId;
    private readonly bool _closed;
    /// <summary>
    /// Each selection takes a new number from Next, and Large or Note is set only if Is still
    /// confirms that number after the read.
    /// </summary>
    private readonly Latest _large = new();

    [ObservableProperty] private List<PhotoItem> _items = [];
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(DeleteCommand))]
    private PhotoItem? _selected;
    [ObservableProperty] private BitmapImage? large;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private string? _status;

    private OrderPhotosViewModel(OrderPhotoService photos, LicenseGate license, int orderId,
        bool closed)
    {
        _photos = photos;
        _license = license;
        _orderId = orderId;
        _closed = closed;
    }

    public static async Task<OrderPhotosViewModel> CreateAsync(OrderPhotoService photos,
        LicenseGate license, int orderId, bool closed)
    {
        var viewer = new OrderPhotosViewModel(photos, license, orderId, closed);
        await viewer.ReloadAsync();
        return viewer;
    }

    public override string Title => $"Фотофиксация — заказ-наряд № {_orderId}";
    public override double DialogWidth => 980;
    public override string SubmitCaption => "Закрыть";
    public override bool CanCancel => false;

    /// <summary>Добавлять снимки можно только в непроведённый наряд и при лицензии на фотофиксацию.</summary>
    public bool CanAdd => !_closed && _license.Works("photos");

    public string Hint => _closed
        ? "Наряд проведён — машина выдана, новые снимки не добавляются. Снимки удалятся сами по сроку хранения (Настройки → «Дополнения»)."
        : "Снимает телефон приёмки: в наряде на телефоне — «Панель приборов» и «Повреждение». " +
          "На печать снимки не идут — в наряде строка «Фотофиксация: N снимков».";

    /// <summary>
    /// The task is discarded; ShowLargeAsync catches ServiceException itself, so a failed read ends
    /// up in Note.
    /// </summary>
    partial void OnSelectedChanged(PhotoItem? value) => _ = ShowLargeAsync(value);

    /// <summary>Показывает выбранный снимок крупно. Снимки перебирают стрелками — Latest оставляет
    /// только ответ на последний выбор.</summary>
    private async Task ShowLargeAsync(PhotoItem? item)
    {
        var number = _large.Next();
        // Cleared before any await, so the previous picture is not left on screen while the next
        // one loads or when nothing is selected.
        Large = null;
        Note = null;
        if (item == null) return;
        // When Row.Away holds text, that text is shown in Note and no read is made.
        if (item.Row.Away is { } away)
        {
            Note = away;
            return;
        }
        try
        {
            var bytes = await _photos.ReadAsync(item.Row.Id);
            if (_large.Is(number)) Large = Image(bytes);
        }
        catch (ServiceException e)
        {
            if (_large.Is(number)) Note = e.Message;
        }
    }

    private async Task ReloadAsync()
    {
        // The selection is kept by Id: if photo 7 is still listed it is selected again, if it was
        // deleted the first photo is taken, and an empty list gives null.
        var chosen = Selected?.Row.Id;
        var items = new List<PhotoItem>();
        foreach (var row in await _photos.ListAsync(_orderId))
        {
            BitmapImage? thumb = null;
            // Only rows marked Here are read, decoded 200 pixels wide; a ServiceException leaves
            // that thumbnail null instead of stopping the list.
            if (row.Here)
                try { thumb = Image(await _photos.ReadAsync(row.Id), 200); }
                catch (ServiceException) { }
            items.Add(new PhotoItem(row, thumb));
        }
        Items = items;
        Selected = items.FirstOrDefault(i => i.Row.Id == chosen) ?? items.FirstOrDefault();
        // Set after Selected, so the clearing that ShowLargeAsync does on a selection change
        // cannot wipe this message.
        if (items.Count == 0) Note = "Снимков пока нет.";
    }

    /// <summary>Декодирует снимок (при заданной ширине — уменьшенным) и замораживает его.</summary>
    private static BitmapImage Image(byte[] bytes, int? width = null)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad makes EndInit read the whole stream, so the image no longer needs the
        // MemoryStream; Freeze makes it read-only and usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        if (width is { } w) image.DecodePixelWidth = w;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            // Clearing first keeps messages from the previous action from lingering; only
            // ServiceException and IOException are caught and shown.
            Error = null;
            Status = null;
            await action();
        }
        catch (ServiceException e) { Error = e.Message; }
        catch (IOException e) { Error = e.Message; }
    }

    // «Закрыть» закрывает без сохранения — каждое действие (добавить/удалить) сохраняется тут же.

    protected override Task SaveAsync() => Task.CompletedTask;

    /// <summary>Запрос CanOpen — по выбранному снимку: на другом ПК путь виден, а файла нет.</summary>
    private bool CanOpen => Selected?.Row.Here == true;

    [RelayCommand]
    private async Task Add()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Снимки к наряду",
            Filter = "Снимки JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        var kind = Dialogs.Choose("Что на снимках?", "Повреждения", "Панель приборов", "Отмена");
        // Choose returns the button index: 0 is damage, 1 is dashboard, and 2 or a negative value
        // cancels.
        if (kind < 0 || kind == 2) return;
        await RunAsync(async () =>
        {
            // All chosen files get the same kind and are added one at a time; Status counts the
            // files selected.
            foreach (var file in dialog.FileNames)
                await _photos.AddAsync(_orderId,
                    kind == 1 ? PhotoKind.Dashboard : PhotoKind.Damage,
                    await File.ReadAllBytesAsync(file));
            await ReloadAsync();
            Status = $"Добавлено снимков: {dialog.FileNames.Length}.";
        });
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private Task Open() => RunAsync(async () =>
    {
        // A null path means nothing is opened; UseShellExecute opens the file in the program
        // Windows associates with its type.
        if (await _photos.FileOfAsync(Selected!.Row.Id) is { } path)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    });

    /// <remarks>Удалить, как и открыть, можно только снимок, лежащий на этом компьютере.</remarks>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private Task Delete() => RunAsync(async () =>
    {
        if (!Dialogs.Confirm("Удалить этот снимок? Вернуть его будет нельзя.")) return;
        await _photos.DeleteAsync(Selected!.Row.Id);
        await ReloadAsync();
        Status = "Снимок удалён.";
    });
}
