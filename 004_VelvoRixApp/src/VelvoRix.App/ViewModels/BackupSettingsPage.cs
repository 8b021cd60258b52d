using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using VelvoRix.Services;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Копии базы и папка облака (Яндекс Диск, Облако Mail.ru, Google Диск…) — «Сервис
/// → Данные и копии». Копия базы туда не уходит, пока папку не назначат; список облачных
/// папок на компьютере ищет <see cref="CloudFolders"/>.
/// Плюс подключение Яндекс Диска (вход кодом): туда копии
/// отправляются сами, без папки Яндекс.Диска на компьютере.
/// </summary>
public partial class BackupSettingsViewModel : ObservableObject, ILoadable
{
    private readonly BackupService _backups;
    private readonly SettingsService _settings;
    private readonly AppPaths _paths;
    private readonly BaseStateService _state;
    private readonly YandexBackupService _yandex;
    private readonly YandexOAuth _yandexLogin;

    public BackupSettingsViewModel(BackupService backups, SettingsService settings,
        AppPaths paths, BaseStateService state, YandexBackupService yandex, YandexOAuth yandexLogin)
    {
        _backups = backups;
        _settings = settings;
        _paths = paths;
        _state = state;
        _yandex = yandex;
        _yandexLogin = yandexLogin;
    }

    public string DataDir => _paths.DataDir;
    public bool YandexAvailable => _yandex.Available;

    /// <summary>Подключён ли Яндекс Диск — тогда копии уходят и туда.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnlyHere))]
    private bool yandexConnected;

    /// <summary>Что сказать в строке Яндекс Диска (подключён / когда).</summary>
    [ObservableProperty] private string? yandexText;

    /// <summary>
    /// Папка облака, в которую копии ещё и дублируются (лежит на компьютере, программа
    /// облака отправляет её в интернет); пусто — копии хранятся только здесь. Имя — из
    /// <see cref="CloudFolders"/>: на компьютере может быть не только Яндекс Диск.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CloudFolderText), nameof(CloudName), nameof(OnlyHere))]
    private string? cloudFolder;

    /// <summary>Копии только на этом компьютере — значит, при поломке диска они пропадут.</summary>
    public bool OnlyHere => string.IsNullOrWhiteSpace(CloudFolder) && !YandexConnected;

    /// <summary>
    /// Облачные папки, найденные на компьютере (<see cref="CloudFolders.Find"/>).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CloudFolderText), nameof(CloudName), nameof(NoCloudFound))]
    private IReadOnlyList<CloudFolder> clouds = Array.Empty<CloudFolder>();

    /// <summary>Облачных папок на компьютере не нашли — остаётся выбрать свою.</summary>
    public bool NoCloudFound => Clouds.Count == 0;

    /// <summary>Как называть облако в тексте копии: его название или, если не назначено, «облако».</summary>
    public string CloudName => CloudFolders.NameOf(CloudFolder, Clouds) ?? "облако";

    /// <summary>
    /// A recognised cloud gets its name in front, e.g. "Name: D:\Cloud\VelvoRix-backup"; an
    /// unrecognised folder shows only the path.
    /// </summary>
    public string CloudFolderText =>
        string.IsNullOrWhiteSpace(CloudFolder)
            ? "Не указано — копии хранятся только на этом компьютере."
            : (CloudFolders.NameOf(CloudFolder, Clouds) is { } name ? name + ": " : "")
              + System.IO.Path.Combine(CloudFolder!, "VelvoRix-backup");

    [ObservableProperty] private ObservableCollection<BackupInfo> backups = new();
    [ObservableProperty] private BackupInfo? selectedBackup;
    [ObservableProperty] private string? status;

    public async Task LoadAsync()
    {
        Clouds = CloudFolders.Find();
        CloudFolder = await _settings.GetAsync("Backup.CloudFolder");
        Backups = new ObservableCollection<BackupInfo>(_backups.List());
        await ShowYandexAsync();
    }

    private async Task ShowYandexAsync()
    {
        // Both Yandex fields are rebuilt from the service state. The commands call this after they
        // finish so the line shows what the service holds, not what the command assumed.
        YandexBackupState state = await _yandex.StateAsync();
        YandexConnected = state.Connected;
        YandexText = state.Connected
            ? $"Подключено {state.ConnectedAt:dd.MM.yyyy}. "
              + (state.LastAt is { } last ? $"Последняя копия ушла {last:dd.MM.yyyy HH:mm}." : "Копий там пока нет.")
              + (state.Error is { } error ? " " + error : "")
            : "Не подключено.";
    }

    [RelayCommand]
    private async Task ConnectYandex()
    {
        // The same device string is reused when the login window asks for a fresh code.
        string device = "АвтоПост — " + Environment.MachineName;
        YandexLoginCode code;
        // Only service and network failures are caught. A service error is shown as is; a
        // transport failure or timeout gets the generic message.
        try { code = await _yandexLogin.RequestCodeAsync(device); }
        catch (Exception ex) when (ex is ServiceException or HttpRequestException or TaskCanceledException)
        {
            Dialogs.Error(ex is ServiceException ? ex.Message : "Нет связи с Яндексом. Проверьте интернет и попробуйте ещё раз.");
            return;
        }

        YandexTokens? tokens = Infrastructure.YandexLogin.Show(_yandexLogin, code,
            () => _yandexLogin.RequestCodeAsync(device));
        // Null means the login window closed without tokens, and nothing is stored.
        if (tokens is null) return;

        await _yandex.ConnectAsync(tokens);
        // Set before the upload so the line reads as connected while it runs.
        YandexConnected = true;
        YandexText = "Подключено. Отправляю последнюю копию…";

        // Свежие копии уходят сюда сами (BackupService), но старая могла остаться —
        // отправляем самую новую прямо сейчас, чтобы сразу было что восстанавливать.
        string? error = await _yandex.UploadNewestAsync();
        // A failed upload does not undo the connection; the error only goes to Status.
        await ShowYandexAsync();
        Status = error is null
            ? "Яндекс Диск подключён. Копии будут уходить туда сами."
            : "Яндекс Диск подключён, но копия не ушла: " + error;
    }

    /// <summary>
    /// Восстановить базу из копии, которая уже лежит на Яндекс Диске — тем же способом,
    /// что и копию с диска компьютера.
    /// </summary>
    [RelayCommand]
    private async Task RestoreFromYandex()
    {
        Status = "Смотрю копии на Яндекс Диске…";
        List<YandexCopy> copies;
        // Status is cleared before the error dialog so the "looking" text does not stay behind it.
        try { copies = await _yandex.CopiesAsync(); }
        catch (ServiceException ex) { Status = null; Dialogs.Error(ex.Message); return; }

        Status = null;
        if (copies.Count == 0) { Dialogs.Info("На Яндекс Диске пока нет копий этой программы."); return; }

        YandexCopy? copy = Infrastructure.YandexRestorePicker.Show(copies);
        if (copy is null) return;

        Status = "Скачиваю копию с Яндекс Диска…";
        string file;
        try { file = await _yandex.DownloadAsync(copy); }
        catch (ServiceException ex) { Status = null; Dialogs.Error(ex.Message); return; }
        Status = null;

        Backups = new ObservableCollection<BackupInfo>(_backups.List());
        await RestoreAsync(file, $"копии с Яндекс Диска от {copy.CreatedAt:dd.MM.yyyy HH:mm}");
    }

    [RelayCommand]
    private async Task DisconnectYandex()
    {
        if (!Dialogs.Confirm("Отключить Яндекс Диск? Копии, которые уже там, останутся — удалить их можно на самом Диске (папка «Приложения»)."))
            return;
        await _yandex.DisconnectAsync();
        await ShowYandexAsync();
        Status = "Яндекс Диск отключён.";
    }

    /// <summary>
    /// Папка на компьютере: по умолчанию — где уже лежит облако (если такая нашлась),
    /// иначе — текущее значение. Возвращает null при отмене.
    /// </summary>
    public static string? PickCloudFolder(string? current)
    {
        OpenFolderDialog dlg = new()
        {
            Title = "Папка облака для резервных копий (Яндекс Диск, Облако Mail.ru, Google Диск…)",
            InitialDirectory = current ?? CloudFolders.Find().FirstOrDefault()?.Path ?? "",
        };
        // ShowDialog returns bool?; only true counts, and both false and null mean cancel.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>
    /// На компьютере нашли облако — предлагает его, а не диалог выбора папки: кто ставил
    /// «Яндекс Диск», уже знает, куда складывать копии. Если папок не нашли —
    /// обычный диалог. Возвращает null при отмене.
    /// </summary>
    public static string? AskCloudFolder(string? current)
    {
        // At most two clouds become buttons. With two, indexes 0 and 1 are the clouds, 2 is
        // «Другая папка…» and 3 is «Отмена». Any other index, such as a closed window, is cancel.
        List<CloudFolder> found = CloudFolders.Find().Take(2).ToList();
        if (found.Count == 0) return PickCloudFolder(current);

        string text = "Куда отправлять резервные копии?\n\nКопия будет попадать в папку облака на этом компьютере, "
            + "а программа облака отправит её в интернет. В копиях — данные клиентов, поэтому лучше российское облако.";
        List<string> buttons = new();
        buttons.AddRange(found.Select(c => c.Name));
        buttons.Add("Другая папка…");
        buttons.Add("Отмена");

        int index = Dialogs.Choose(text, buttons.ToArray());
        if (index >= 0 && index < found.Count) return found[index].Path;
        if (index == found.Count) return PickCloudFolder(current);
        return null;
    }

    /// <summary>Выбрать найденную облачную папку.</summary>
    [RelayCommand]
    private async Task UseCloud(CloudFolder cloud) => await SaveCloudFolderAsync(cloud.Path);

    [RelayCommand]
    private async Task ChooseCloudFolder()
    {
        string? folder = PickCloudFolder(CloudFolder);
        if (folder is not null) await SaveCloudFolderAsync(folder);
    }

    private async Task SaveCloudFolderAsync(string folder)
    {
        // Stored before the property changes, so the page never shows a folder the settings do not
        // hold.
        await _settings.SetAsync("Backup.CloudFolder", folder);
        CloudFolder = folder;
        Status = "Папка сохранена. Следующая копия уйдёт и в " + CloudName + ".";
    }

    [RelayCommand]
    private async Task ClearCloudFolder()
    {
        // Имя нужно до очистки: после неё CloudName — уже «облако».
        string name = CloudName;
        await _settings.SetAsync("Backup.CloudFolder", null);
        CloudFolder = null;
        Status = "Копирование в " + name + " отключено.";
    }

    [RelayCommand]
    private async Task BackupNow()
    {
        BackupResult result = await _backups.CreateAsync(BackupKind.Manual);
        // The cloud copy and the cloud error are reported independently, and each is appended only
        // when present.
        Status = "Копия создана: " + Path.GetFileName(result.LocalPath) + "."
            + (result.CloudPath is not null ? " Копия отправлена в " + CloudName + "." : "")
            + (result.CloudError is not null ? " Не удалось скопировать в " + CloudName + ": " + result.CloudError : "");
        Backups = new ObservableCollection<BackupInfo>(_backups.List());

        // Яндекс Диск подключён — копия уходит и туда.
        if (!YandexConnected) return;
        // The local result is kept as a base so the upload progress and outcome are appended to it
        // instead of replacing it.
        string copied = Status;
        Status = copied + " Отправляю на Яндекс Диск…";
        string? error = await _yandex.UploadNewestAsync();
        Status = copied + (error is null ? " Отправлена на Яндекс Диск." : " Яндекс Диск: " + error);
        await ShowYandexAsync();
    }

    [RelayCommand]
    private async Task RestoreSelected()
    {
        if (SelectedBackup is null) { Dialogs.Warning("Выберите копию в списке."); return; }
        await RestoreAsync(SelectedBackup.FullPath, $"копии от {SelectedBackup.CreatedAt:dd.MM.yyyy HH:mm}");
    }

    [RelayCommand]
    private async Task RestoreFromFile()
    {
        // A set cloud folder is the only one looked in. Otherwise the first found cloud whose
        // backups folder exists is used, and with none the local backups folder.
        IEnumerable<string> folders = !string.IsNullOrWhiteSpace(CloudFolder)
            ? new[] { CloudFolder! }
            : Clouds.Select(c => c.Path);
        string? cloudBackups = folders
                .Select(BackupService.CloudBackupsDir)
                .FirstOrDefault(Directory.Exists);
        OpenFileDialog dlg = new()
        {
            Title = "Файл резервной копии",
            Filter = "Копия базы АвтоПост (*.db)|*.db",
            InitialDirectory = cloudBackups ?? _paths.BackupsDir,
        };
        if (dlg.ShowDialog() != true) return;
        await RestoreAsync(dlg.FileName, "файла " + Path.GetFileName(dlg.FileName));
    }

    private async Task RestoreAsync(string file, string what)
    {
        // Read before the confirmation so the message can name the other computers.
        List<string> busy = await _state.OtherPcsAsync();
        bool ok = Dialogs.Confirm(
            "Восстановить базу из " + what + "?\n\n"
            + "Все текущие данные будут заменены данными из копии. Перед этим текущая база сохранится отдельной копией.\n"
            + "После восстановления программа перезапустится."
            + (busy.Count == 0 ? "" : "\n\nПрограмма открыта ещё на: " + string.Join(", ", busy) + " — там она подождёт и тоже откроется заново."));
        if (!ok) return;

        // The message and the restart come only after the restore completes; if it throws, neither
        // happens.
        await Infrastructure.Permit.RunAsync(() => _backups.RestoreAsync(file));
        Dialogs.Info("База восстановлена. Программа перезапустится.");
        ((App)System.Windows.Application.Current).Restart();
    }

    [RelayCommand]
    private void OpenBackupsFolder()
    {
        // Quoted so a path with spaces reaches explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _paths.BackupsDir + "\"") { UseShellExecute = true });
    }
}
