/*
 * Shows the program's license on the settings screen and handles what the user can do about it:
 * send a request to the seller, copy the computer code, enter a key, or clear trial data.
 * LoadAsync first reads the organization to set _isPrivate, then passes the refreshed license
 * state to Show, because Show uses that flag when deciding which requests to offer. All six
 * request commands go through RequestAsync. ApplyKey previews the key and then either applies it
 * directly or through a comparison dialog. Afterwards it may restart the program or offer Clean.
 */
using System.Windows;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Licensing;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

//==========================
// Лицензия программы: состояние, код компьютера, заявки продавцу и ввод ключа.
//==========================
public partial class LicenseSettingsViewModel(
    LicenseService license, OrganizationService organizations, AppPaths paths, UserSession session, IServiceProvider services) : ObservableObject, ILoadable
{
    /// <summary>Частный мастер: пакеты «только для организаций» ему не предлагаются.</summary>
    private bool _isPrivate;

    /// <summary>
    /// These three mirror the state's title, banner and stop flag, and Show overwrites them on
    /// every call.
    /// </summary>
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _details;
    [ObservableProperty] private bool _isStop;

    // Плашки модулей: название и состояние каждого.
    [ObservableProperty] private IReadOnlyList<ModuleChip> _moduleChips = [];

    /// <summary>
    /// The availability flags and SupportHint are recomputed together in Show from the current key
    /// and _isPrivate, so they never outlive a state change.
    /// </summary>
    [ObservableProperty] private bool _canBuy;
    [ObservableProperty] private bool _canRenew;
    [ObservableProperty] private bool _canAddModules;
    [ObservableProperty] private bool _canMulti;
    [ObservableProperty] private bool _canMove;            // перенести на другой компьютер
    [ObservableProperty] private string? _supportHint;
    [ObservableProperty] private bool _canToInn;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string? _pcCode;
    [ObservableProperty] private string _pcCaption = "";   // «Код компьютера-сервера» или «Код этого компьютера»
    [ObservableProperty] private string _pcHint = "";
    [ObservableProperty] private string? _innText;
    [ObservableProperty] private string? _codeStatus;
    [ObservableProperty] private string? _keyText;
    [ObservableProperty] private string? _keyStatus;

    public async Task LoadAsync()
    {
        // Частный мастер или организация — от этого зависят пакеты и подсказка про код.
        var organization = await organizations.GetAsync();
        // A null organization leaves _isPrivate false, while the hint branch below treats the same
        // null as a private master.
        _isPrivate = organization?.IsPrivate == true;

        Show(await license.RefreshAsync());
        PcCaption = paths.IsServerBase ? "Код компьютера-сервера" : "Код этого компьютера";
        // When no code is known yet, PcCode holds an explanatory sentence instead, and CopyCode
        // copies only what normalizes to a code or an INN.
        PcCode = await license.KeyPcCodeAsync() ?? "пока неизвестен — откройте программу на компьютере-сервере";

        if (organization is { IsPrivate: false })
        {
            // У организации лицензию берут на ИНН: любой компьютер с этим ИНН — сменили комп, перенесли базу, ввели тот же ключ.
            InnText = "ИНН из реквизитов: " + organization.Inn;
            PcHint = "Лицензия организации выдаётся на ИНН и работает на любом компьютере, где в реквизитах этот ИНН: сменили компьютер — перенесите базу и введите тот же ключ. "
                     + "Код и ИНН уходят в заявку сами — здесь они на случай, если продавец спросит.";
        }
        else
        {
            InnText = null;
            // For a private master the first sentence depends on whether the base lives on a
            // server, matching PcCaption above.
            PcHint = (paths.IsServerBase
                         ? "Лицензия частного мастера выдаётся на компьютер, где стоит сервер базы. "
                         : "Лицензия частного мастера выдаётся на этот компьютер; переустановка программы и обновления код не меняют. ")
                     + $"Сменили компьютер — {14} дней программа работает по прежнему ключу: «Перенести на этот компьютер…». "
                     + "Код уходит в заявку сам — здесь он на случай, если продавец спросит.";
        }
    }

    /// <summary>
    /// CanClean is set in Show alongside the other flags, and ApplyKey reads it after showing the
    /// new state.
    /// </summary>
    [ObservableProperty] private bool _canClean;

    //==========================
    // Состояние лицензии на экране: заголовок, пояснение, плашки модулей и какие заявки сейчас имеют смысл.
    //==========================
    private void Show(LicenseState state)
    {
        var key = state.Key;
        Title = state.Title;
        Details = state.Banner;
        IsStop = state.BannerIsStop;
        // Each module entry becomes a chip holding its module name and state title.
        ModuleChips = state.Modules.Select(m => new ModuleChip(m.Module.Name, m.Title)).ToList();
        CanBuy = key is null;
        CanRenew = key?.Until is not null;
        CanAddModules = key is not null;
        // Example: a Solo key for an organization gives CanMulti true and no SupportHint, while
        // the same key for a private master gives CanMulti false and shows SupportHint.
        CanMulti = key is { Edition: LicenseEdition.Solo } && !_isPrivate;
        SupportHint = key is { Edition: LicenseEdition.Solo } && _isPrivate ? LicenseService.SupportText : null;
        // Moving is offered only while the license status reports Moving and a key exists.
        CanMove = key is not null && state.Status == LicenseStatus.Moving;
        // Converting to INN is offered only to a private master whose key carries no INN.
        CanToInn = key is { Inn: null } && _isPrivate;
        CanClean = license.CleanupAllowed && !session.IsOfficePc;
    }

    /// <summary>
    /// Each request command only selects a LicenseAction, and RequestAsync does the rest.
    /// </summary>
    [RelayCommand]
    private Task Buy() => RequestAsync(LicenseAction.New);

    [RelayCommand]
    private Task Renew() => RequestAsync(LicenseAction.Renew);

    [RelayCommand]
    private Task AddModules() => RequestAsync(LicenseAction.AddModules);

    [RelayCommand]
    private Task Multi() => RequestAsync(LicenseAction.Multi);

    [RelayCommand]
    private Task Move() => RequestAsync(LicenseAction.Move);

    [RelayCommand]
    private Task ToInn() => RequestAsync(LicenseAction.ToInn);

    //==========================
    // Открыть окно заявки; его итог показать в строке статуса.
    //==========================
    private async Task RequestAsync(LicenseAction action)
    {
        var result = await LicenseRequestViewModel.OpenAsync(services, action);
        // A null result leaves the previous status line unchanged.
        if (result != null)
            Status = result;
    }

    //==========================
    // Очистка данных через окно выбора; после неё программа открывается заново.
    //==========================
    [RelayCommand]
    private void Clean()
    {
        var vm = services.GetRequiredService<CleanupViewModel>();
        // If the dialog returns false, nothing was cleaned and no restart happens.
        if (!EditDialog.Open(vm))
            return;
        Dialogs.Info(vm.Result + "\n\nПрограмма откроется заново.");
        ((App)Application.Current).Restart(); // кэши после массового удаления не знают про удалённое
    }

    [RelayCommand]
    private void CopyCode()
    {
        // The code is tried as a computer code first, then as an INN. If neither normalizes,
        // nothing is copied and CodeStatus keeps its old text.
        if ((global::VelvoRix.Licensing.PcCode.Normalize(PcCode) ?? Inn.Normalize(PcCode)) is not { } code)   // без кода — нечего копировать
            return;

        Clipboard.SetText(code);
        CodeStatus = code + " — скопировано.";
    }

    //==========================
    // Ввод ключа: сверка с текущей лицензией, затем применение.
    //==========================
    [RelayCommand]
    private async Task ApplyKey()
    {
        try
        {
            // PreviewAsync and ApplyAsync report problems as ServiceException, which the catch
            // below turns into KeyStatus while keeping KeyText for correction.
            var preview = await license.PreviewAsync(KeyText);

            // Тот же ключ: применяем заново; если часы уходили назад — дни считаются от сегодняшней даты.
            if (preview.Same)
            {
                // Current is read before re-applying, so the message reflects whether the clock
                // was behind before this entry.
                var previous = license.Current;
                Show(await license.ApplyAsync(KeyText));
                KeyText = null;
                KeyStatus = previous?.ClockBehind == true
                    ? "Этот ключ уже введён — введён заново: дни лицензии снова считаются от сегодняшней даты."
                    : "Этот ключ уже введён.";
                return;
            }

            LicenseState result;
            if (preview.Current == null)
            {
                result = await license.ApplyAsync(KeyText);                       // первый ключ — спрашивать не о чем
            }
            else
            {
                // With an existing license the user confirms in a comparison dialog that produces
                // the new state. Cancelling or getting no state returns early and keeps the typed
                // key.
                var spec = new KeyCompareViewModel(license, preview, KeyText);
                if (!EditDialog.Open(spec) || spec.State == null)
                    return;
                result = spec.State;
            }

            // Switching to an organization restarts the program instead of showing the result.
            if (preview.BecomesOrganization)
            {
                KeyText = null;
                Dialogs.Info($"Ключ принят: лицензия № {preview.Key.LicenseNumber} — на ИНН {preview.Key.Inn}, программа теперь — программа организации. "
                             + "Заполните остальные реквизиты (адрес, банк): Настройки → «Сервис и реквизиты».\n\nПрограмма откроется заново.");
                ((App)Application.Current).Restart();  // реквизиты — как новая установка: частный → программа организации
                return;
            }

            Show(result);
            KeyText = null;
            Status = null;

            // A non-active result still counts as saved and shows its problem. An active first key
            // shows the state title, and an active replacement shows the preview summary.
            KeyStatus = result.Status != LicenseStatus.Active
                ? "Ключ сохранён. " + result.Problem
                : preview.Current == null
                    ? "Ключ принят: " + result.Title + "."
                    : "Ключ принят: " + preview.Summary + ".";

            // Первый ключ: предложить удалить данные пробного периода.
            if (license.FirstKeyEntered && CanClean &&
                Dialogs.Choose("Ключ принят. Удалить данные пробного периода — пробные наряды, деньги, склад, — чтобы начать работу с чистого листа?\n\n"
                               + "Это предлагается только сейчас, при первом ключе. Перед очисткой программа сделает копию базы.",
                    ["Выбрать, что удалить…", "Нет, оставить всё"]) == 0)
            {
                Clean();
            }
        }
        catch (ServiceException ex)
        {
            KeyStatus = ex.Message;
        }
    }
}

/// <summary>Плашка модуля: название и состояние.</summary>
public sealed record ModuleChip(string Name, string State);
