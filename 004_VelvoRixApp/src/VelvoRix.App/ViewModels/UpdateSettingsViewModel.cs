/*
 * Drives the update settings screen: it loads the stored source, folder and channel from the
 * updater, shows source and channel as two pairs of mutually exclusive toggles, and saves each new
 * choice back. Current() rebuilds the settings record from the toggles, and every save and check
 * sends that record to the updater. The _loading flag keeps the toggle handlers from saving while
 * fields are filled from storage or set in code. Check keeps the found update for Install, and
 * service errors are shown as Status text.
 */
using System.IO;
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>Настройки обновления программы (программа → обновление).</summary>
public partial class UpdateSettingsViewModel : ObservableObject, ILoadable
{
    private readonly AppUpdater _updater;
    /// <summary>
    /// True while toggles are set from storage or in code, so their change handlers skip saving.
    /// </summary>
    private bool _loading;

    public UpdateSettingsViewModel(AppUpdater updater) => _updater = updater;

    /// <summary>«Версия 1.7.6».</summary>
    public string VersionText => $"Версия {AppUpdater.CurrentVersion}";

    /// <summary>Показать только вне установки — пояснить, что обновляться нечего.</summary>
    public string? NotInstalledText => AppUpdater.IsInstalled
        ? null
        : "Программа запущена не из установки (из папки сборки) — обновления здесь не ставятся.";

    /// <summary>
    /// Changing Folder also refreshes FolderText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FolderText))] private string? _folder;

    /// <summary>Источник: из сети (по умолчанию).</summary>
    [ObservableProperty] private bool _fromWeb;

    /// <summary>Источник: из папки.</summary>
    [ObservableProperty] private bool _fromFolder;

    /// <summary>Канал: основной — живая версия.</summary>
    [ObservableProperty] private bool _mainChannel;

    /// <summary>Канал: тестовый — для проверки и обкатки.</summary>
    [ObservableProperty] private bool _testChannel;

    /// <summary>Что указано: путь или ссылка.</summary>
    public string FolderText => string.IsNullOrWhiteSpace(Folder) ? "Не указана." : Folder!;

    /// <summary>Последняя проверенная версия.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InstallText))]
    private AvailableUpdate? _update;

    public string? InstallText => Update is { } u ? $"Обновить до версии {u.Version}" : null;

    [ObservableProperty] private string? _status;

    // ---------- загрузка / сохранение ----------

    public async Task LoadAsync()
    {
        // Without this flag, the first toggle set below would trigger a save built from a mix of
        // old and new values.
        _loading = true;
        var s = await _updater.SettingsAsync();
        Folder = s.Folder;
        FromWeb = s.Kind == UpdateSourceKind.Web;
        FromFolder = s.Kind == UpdateSourceKind.Folder;
        MainChannel = s.Channel == UpdateChannel.Main;
        TestChannel = s.Channel == UpdateChannel.Test;
        // A result from an earlier check belongs to the old settings, so it is dropped.
        Update = null;
        Status = null;
        _loading = false;
    }

    /// <summary>
    /// FromFolder alone picks Folder and TestChannel alone picks Test, so with both toggles of a
    /// pair off the source is Web and the channel is Main.
    /// </summary>
    private UpdateSettings Current() => new(
        FromFolder ? UpdateSourceKind.Folder : UpdateSourceKind.Web,
        Folder,
        TestChannel ? UpdateChannel.Test : UpdateChannel.Main);

    /// <summary>
    /// Only the toggle being switched on saves. Its neighbour, switched off by the handler, passes
    /// false and returns, so one click saves once.
    /// </summary>
    private async void SaveChoice(bool chosen)
    {
        if (!chosen || _loading) return;
        try
        {
            await _updater.SaveAsync(Current());
            // Saved settings make the last check result stale.
            Update = null;
            Status = null;
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    /// <summary>«Изменить…» — выбор папки с обновлениями.</summary>
    [RelayCommand]
    private async Task ChooseFolder()
    {
        // начинаем с указанной папки или с первой найденной папки облака
        var dlg = new OpenFolderDialog
        {
            Title = "Папка с обновлениями программы",
            InitialDirectory = Folder ?? CloudFolders.Find().FirstOrDefault()?.Path ?? "",
        };
        // A cancelled dialog leaves the folder and source unchanged.
        if (dlg.ShowDialog() != true) return;

        Folder = dlg.FolderName;
        // The toggles are flipped under _loading so their handlers do not save. The explicit save
        // below then stores the new folder once.
        _loading = true;
        FromFolder = true;              // указали папку — источник «из папки»
        FromWeb = false;
        _loading = false;
        try { await _updater.SaveAsync(Current()); }
        catch (ServiceException ex) { Status = ex.Message; return; }
        // The check runs only if the save succeeded.
        await Check();
    }

    /// <summary>«Проверить» — что есть в источнике обновлений.</summary>
    [RelayCommand]
    private async Task Check()
    {
        // Cleared first, so a failed check leaves nothing for Install.
        Update = null;
        Status = "Проверяю…";
        try
        {
            Update = await _updater.CheckAsync(Current());
            // For example, if nothing newer is found, this shows the current version; otherwise it
            // shows the version, its location and any notes on a new line.
            Status = Update is null
                ? $"Установлена последняя версия ({AppUpdater.CurrentVersion})."
                : $"Доступна версия {Update.Version} ({Update.Where}).{(Update.Notes is null ? "" : "\n" + Update.Notes)}";
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    /// <summary>«Обновить до …» — спросить подтверждение и обновиться.</summary>
    [RelayCommand]
    private Task Install() => Update is { } u ? _updater.ConfirmAndInstallAsync(u) : Task.CompletedTask;

    // переключатели взаимоисключающие: выбранный гасит соседний и сохраняется
    partial void OnFromWebChanged(bool value)
    {
        // Turning one toggle on turns its neighbour off. That neighbour's handler then receives
        // false and does not save.
        if (value) FromFolder = false;
        SaveChoice(value);
    }

    partial void OnFromFolderChanged(bool value)
    {
        if (value) FromWeb = false;
        SaveChoice(value);
    }

    partial void OnMainChannelChanged(bool value)
    {
        if (value) TestChannel = false;
        SaveChoice(value);
    }

    partial void OnTestChannelChanged(bool value)
    {
        if (value) MainChannel = false;
        SaveChoice(value);
    }
}
