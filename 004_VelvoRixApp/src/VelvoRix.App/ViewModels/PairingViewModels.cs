/*
 * Two view models: a picker of works from the full price list, and the phone settings tab.
 * WorkPickerViewModel keeps every work, shows only the active ones and filters them again on each
 * change of the search text; on submit it stores the selected work in Picked.
 * PhoneSettingsViewModel copies the state of the shared PhoneLinkUi into its properties whenever
 * that object raises Changed, and it starts, cancels or removes a pairing through _ui.Server.
 * Until LoadAsync runs, AppText stays empty and PcText stays null.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Выбор работы из полного прайса.</summary>
public partial class WorkPickerViewModel : EditorViewModel
{
    /// <summary>
    /// Holds the unfiltered list, inactive works included; each search starts again from it and
    /// does not narrow the previous Results.
    /// </summary>
    private readonly List<Work> _all;
    [ObservableProperty] private string? _search;
    [ObservableProperty] private List<Work> _results;
    [ObservableProperty] private Work? _selected;

    public WorkPickerViewModel(List<Work> works)
    {
        _all = works;
        // Before any search the list holds only the IsActive works, in the order they were given.
        _results = works.Where(w => w.IsActive).ToList();
    }

    public override string Title => "Работа из прайса";
    public override string SubmitCaption => "Выбрать";
    public override double DialogWidth => 760;
    public Work? Picked { get; private set; }

    protected override Task SaveAsync()
    {
        // Picked is set only here, so it stays null if the dialog closes without a submit; with no
        // selection the exception carries the message asking the user to choose a work.
        Picked = Selected ?? throw new ServiceException("Выберите работу в списке.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on every change of Search. Inactive works are dropped again before filtering, and a
    /// work matches when the text is found in its own name or in the name of its group, if it has
    /// one.
    /// </summary>
    partial void OnSearchChanged(string? value) =>
        Results = TypedSearch.Filter(_all.Where(w => w.IsActive), value,
            (w, s) => TypedSearch.Has(w.Name, s) || TypedSearch.Has(w.WorkGroup?.Name, s));
}

/// <summary>Настройки → «Телефон»: привязка телефона приёмки.</summary>
public partial class PhoneSettingsViewModel : ObservableObject, ILoadable
{
    /// <summary>Общее состояние телефонной связи: окно приёмки слушает то же, что и эта вкладка.</summary>
    private readonly PhoneLinkUi _ui;
    private readonly ThisPc _pc;
    private readonly AppPaths _paths;

    public PhoneSettingsViewModel(PhoneLinkUi ui, ThisPc pc, AppPaths paths)
    {
        _ui = ui;
        _pc = pc;
        _paths = paths;
        // Подписка через слабые ссылки
        WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(ui, nameof(PhoneLinkUi.Changed), (_, _) => Refresh());
        WeakEventManager<PhoneLinkUi, EventArgs>.AddHandler(ui, nameof(PhoneLinkUi.PhonePaired), (_, _) => OnPaired());
    }

    /// <summary>
    /// PairCaption is computed from IsPaired, so it must be re-announced each time IsPaired
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PairCaption))] private bool _isPaired;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private string _deviceText = "";
    [ObservableProperty] private string _stateText = "";
    [ObservableProperty] private bool _isPairing;
    [ObservableProperty] private ImageSource? _pairCode;
    [ObservableProperty] private ImageSource? _downloadCode;
    [ObservableProperty] private string? _downloadLink;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _appText = "";
    [ObservableProperty] private string? _pcText;

    /// <summary>Кнопка меняется по ходу дела: «Привязать телефон» или «Привязать другой телефон».</summary>
    public string PairCaption => IsPaired ? "Привязать другой телефон" : "Привязать телефон";

    public async Task LoadAsync()
    {
        Refresh();
        // Файл с данными о том, какое приложение для телефона положено к этой программе
        var version = ReadAppVersion();
        // ReadAppVersion gives null when the file is missing or unreadable, and that selects the
        // "no phone app file" text.
        AppText = version is null
            ? "Файла приложения для телефона в этой версии программы нет."
            : $"Приложение для телефона в этой версии программы — {version.Name}.";
        await RefreshOthersAsync();
    }

    /// <summary>Телефоны, привязанные к другим компьютерам.</summary>
    private async Task RefreshOthersAsync()
    {
        // Phones of other computers are listed only for a server base; otherwise PcText is reset
        // to null.
        if (!_paths.IsServerBase)
        {
            PcText = null;
            return;
        }

        var others = await _ui.Server.OtherPhonesAsync();
        var intro = $"Телефон привязывается к этому компьютеру («{_pc.Name}»): звонит по кнопке 📞 отсюда и показывает данные того, кто вошёл в программу здесь. У каждого компьютера приёмки может быть свой телефон.";
        // A phone with an empty Pc was bound before each computer had its own phone, so it gets
        // the hint to re-pair it on its original computer. Any other phone shows the computer's
        // name and, when LastSeenAt is known, a day.month hour:minute time.
        PcText = others.Count == 0
            ? intro + " К другим компьютерам телефоны не привязаны."
            : intro + "\n" + string.Join("\n", others.Select(d =>
                d.Pc == ""
                    ? $"• «{d.Name}» — привязан до того, как у каждого компьютера стал свой телефон: он заработает, когда откроют программу на компьютере, где его привязывали; если не заработает — привяжите его там заново."
                    : $"• «{d.Name}» — у компьютера «{d.Pc}»" +
                      (d.LastSeenAt is { } t ? $", на связи был {t:dd.MM HH:mm}." : ".")));
    }

    /// <summary>Показывает текущее состояние связи с телефоном.</summary>
    private void Refresh()
    {
        var status = _ui.Status;
        IsPaired = status.Paired;
        IsOnline = status.Connected;
        DeviceText = status.Paired ? $"Привязан телефон «{status.DeviceName}»" : "Телефон не привязан";
        // The branches are checked in order. Paired and offline with a known LastSeen shows the
        // time. Paired and online says a call will work. Paired and offline with no LastSeen falls
        // through to the third text. Anything else is the not-paired prompt.
        StateText = status is { Paired: true, Connected: false, LastSeen: { } last }
            ? $"Не на связи. Последний раз — {last:dd.MM HH:mm}. Проверьте, что телефон включён и в той же сети Wi-Fi."
            : status.Paired && status.Connected
                ? "На связи: звонок по кнопке 📞 сработает."
                : status.Paired
                    ? "Не на связи. Проверьте, что телефон включён и в той же сети Wi-Fi."
                    : "Привяжите телефон приёмки — он будет звонить по кнопке 📞 рядом с номером и показывать запись, наряды и клиентов.";
    }

    [RelayCommand]
    private async Task PairAsync()
    {
        // Clears the message of an earlier failed attempt. A ServiceException from the server
        // lands in Error and leaves IsPairing false.
        Error = null;
        try
        {
            var invitation = await _ui.Server.BeginPairingAsync();
            PairCode = PhoneLinkUi.Qr(invitation.Format());
            // Only the first download link is shown; with no links both the link and its QR code
            // stay null.
            DownloadLink = _ui.Server.DownloadLinks().FirstOrDefault();
            DownloadCode = DownloadLink is null ? null : PhoneLinkUi.Qr(DownloadLink);
            // Set last, so pairing mode opens only once the codes are ready.
            IsPairing = true;
        }
        catch (ServiceException ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private void CancelPairing()
    {
        _ui.Server.CancelPairing();
        IsPairing = false;
    }

    [RelayCommand]
    private async Task UnpairAsync()
    {
        if (!Dialogs.Confirm($"Отвязать телефон «{_ui.Status.DeviceName}»?\n\nОн перестанет показывать данные и звонить по кнопке с ПК. Чтобы пользоваться им снова, его нужно будет привязать заново по QR-коду.", false))
            return;
        // Runs only after the user confirms, and Refresh then re-reads the status right away.
        await _ui.Server.UnpairAsync();
        Refresh();
    }

    private void OnPaired()
    {
        var name = _ui.Status.DeviceName;
        IsPairing = false;
        Refresh();
        // Not awaited, so the info dialog opens without waiting for the list of other phones.
        _ = RefreshOthersAsync();
        Dialogs.Info($"Телефон «{name}» привязан. Теперь в карточке клиента, в наряде и в записи рядом с номером есть кнопка 📞.");
    }

    /// <summary>version.json лежит рядом с телефонными файлами программы.
    /// Нет файла или его не прочесть — null.</summary>
    private static Phone.Contracts.AppVersionDto? ReadAppVersion()
    {
        // Looks for version.json in the Phone folder under the program's base directory.
        var file = Path.Combine(AppContext.BaseDirectory, "Phone", "version.json");
        try
        {
            return File.Exists(file)
                ? System.Text.Json.JsonSerializer.Deserialize<Phone.Contracts.AppVersionDto>(File.ReadAllText(file), Phone.Contracts.PhoneProtocol.Json)
                : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException) { return null; }
    }
}
