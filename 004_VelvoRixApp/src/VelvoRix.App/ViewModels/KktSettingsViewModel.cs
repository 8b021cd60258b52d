using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Настройка кассы: чеки печатает касса <b>этого</b> компьютера. Где она стоит —
/// хранится на сервере, чтобы оператор другого поста не печатал в чужой терминал.
/// </summary>
public sealed partial class KktSettingsViewModel : ObservableObject
{
    private readonly KktService _kkt;
    public const string DefaultUrl = "http://localhost:5893";

    public KktSettingsViewModel(KktService kkt)
    {
        _kkt = kkt;
        Url = DefaultUrl;
        // Both lists start with a placeholder, so a selection exists before LoadAsync runs.
        Registers = [AnyRegister];
        Terminals = [NoTerminal];
    }

    /// <summary>На каких компьютерах записана касса (или что её нет вообще).</summary>
    [ObservableProperty] public partial string? PlacesText { get; set; }
    /// <summary>«Эта касса — на этом компьютере»; снятая галочка при сохранении отключает кассу.</summary>
    [ObservableProperty] public partial bool IsHere { get; set; }

    /// <summary>Адрес KkmServer, Client-Id и пароль — свои на каждом компьютере.</summary>
    [ObservableProperty] public partial string Url { get; set; }
    [ObservableProperty] public partial string? User { get; set; }
    [ObservableProperty] public partial string? Password { get; set; }
    [ObservableProperty] public partial string? PasswordHint { get; set; }
    private bool _loading;

    /// <summary>Что KkmServer видит прямо сейчас (после «Найти»).</summary>
    [ObservableProperty] public partial List<KkmDevice> Registers { get; set; }
    [ObservableProperty] public partial KkmDevice? SelectedRegister { get; set; }
    [ObservableProperty] public partial List<KkmDevice> Terminals { get; set; }
    [ObservableProperty] public partial KkmDevice? SelectedTerminal { get; set; }

    [ObservableProperty] public partial bool SendToClient { get; set; }
    [ObservableProperty] public partial bool Marking { get; set; }

    [ObservableProperty] public partial string? StateText { get; set; }
    /// <summary>Чем закончилась последняя операция (сохранилось / что KkmServer не вернул).</summary>
    [ObservableProperty] public partial string? Status { get; set; }

    partial void OnSendToClientChanged(bool value) => SaveOptions();

    partial void OnMarkingChanged(bool value) => SaveOptions();

    /// <summary>Переключатели сохраняем сразу, но не во время загрузки.</summary>
    private void SaveOptions()
    {
        if (_loading) return;
        // Not awaited because change callbacks are synchronous. SaveOptionsAsync reports a
        // ServiceException through Status.
        _ = SaveOptionsAsync();
    }

    private async Task SaveOptionsAsync()
    {
        try
        {
            await _kkt.SaveOptionsAsync(SendToClient, Marking);
            Status = "Сохранено: " + (SendToClient
                        ? "чек уходит и на телефон (почту) клиента"
                        : "чек — только бумажный")
                   + (Marking ? ", коды «Честного знака» — в чек." : ", без «Честного знака».");
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    /// <summary>Состояние с сервера и кассы этого компьютера в окно.</summary>
    public async Task LoadAsync()
    {
        // Setting SendToClient and Marking below would otherwise save them straight back. The flag
        // is cleared in finally, so the toggles still save after a failed load.
        _loading = true;
        try
        {
        var settings = await _kkt.SettingsAsync();
        var here = await _kkt.HereAsync();

        // Кассы нет ни на одном компьютере — чеки не печатаются.
        PlacesText = settings.Places.Count == 0
            ? "Касса пока не подключена ни к одному компьютеру — чеки не печатаются, оплаты принимаются как раньше. Подключите её здесь, если касса присоединена к этому компьютеру."
            : "Касса подключена: " + string.Join("; ",
                     settings.Places.Select(p => $"«{p.Pc}»{(p.Title is { } t ? " — " + t : "")}"
                                                 + (p == here ? " (этот компьютер)" : "")))
                     + ". Оплату с чеком (наличные, карта, перевод) принимают только там.";
        // The checkbox follows whether the server holds a record for this computer.
        IsHere = here is not null;

        // Without a record, the address falls back to the default local one.
        Url = here?.Url ?? DefaultUrl;
        User = here?.User;
        // If left empty, the field reaches Find and Save as null, which matches the hint below.
        Password = null;                       // пароль не показываем — только факт, что он есть
        PasswordHint = here?.Password is null ? null
                     : "Пароль сохранён — оставьте поле пустым, чтобы не менять.";

        // Списков касс и терминалов в сохранённой записи нет — до «Найти» показываем только выбранное.
        Registers = here is not null
            ? [new KkmDevice(here.Device, here.Title ?? $"Касса № {here.Device}", false, true)]
            : [AnyRegister];
        SelectedRegister = Registers[0];

        Terminals = here?.Terminal is { } terminalNumber
            ? [NoTerminal, new KkmDevice(terminalNumber, $"Терминал № {terminalNumber}", true, true)]
            : [NoTerminal];
        // The last item is the saved terminal when there is one; otherwise the list holds only
        // NoTerminal, so this selects it.
        SelectedTerminal = Terminals[^1];

        SendToClient = settings.SendToClient;
        Marking = settings.Marking;
        }
        finally { _loading = false; }
    }

    // Варианты «без терминала» и «первая касса» — с номером 0.
    private static readonly KkmDevice NoTerminal = new(0, "Нет — карту проводят на терминале вручную", true, true);
    /// <summary>
    /// Number 0 stands for no specific device; Save sends no terminal for it.
    /// </summary>
    private static readonly KkmDevice AnyRegister = new(0, "Первая касса в KkmServer", false, true);

    /// <summary>Список касс и терминалов из KkmServer (нужны URL, Client-Id и пароль).</summary>
    [RelayCommand]
    private async Task Find()
    {
        try
        {
            var devices = await _kkt.DevicesAsync(Url, User, string.IsNullOrEmpty(Password) ? null : Password);
            var registers = devices.Where(d => !d.IsTerminal).ToList();
            var terminals = devices.Where(d => d.IsTerminal).ToList();

            // KkmServer may report no registers. AnyRegister keeps the list non-empty, so
            // Registers[0] always exists.
            Registers = registers.Count > 0 ? registers : [AnyRegister];
            SelectedRegister = Registers.FirstOrDefault(r => r.Active) ?? Registers[0];
            Terminals = [NoTerminal, .. terminals];
            // Only the found terminals are searched, so with no active one the choice falls back
            // to NoTerminal.
            SelectedTerminal = terminals.FirstOrDefault(t => t.Active) ?? NoTerminal;
            Status = $"KkmServer ответил: касс — {registers.Count}, терминалов — {terminals.Count}. " +
                     "Выберите и нажмите «Сохранить».";
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    /// <summary>Касса этого компьютера: «без кассы» — отключить, иначе — может и «любая».</summary>
    [RelayCommand]
    private async Task Save()
    {
        try
        {
            if (!IsHere)
            {
                // «Эта касса — на этом компьютере» снято → отключаем, не затирая остальные компьютеры.
                await _kkt.SaveHereAsync(null, null, null, 0, null, null);
                await LoadAsync();
                Status = "Касса этого компьютера отключена.";
                return;
            }
            var device = SelectedRegister ?? AnyRegister;
            // NoTerminal has number 0, so choosing it saves no terminal number.
            var terminal = SelectedTerminal is { Number: > 0 } t ? t : null;
            // Choosing AnyRegister saves no title, so after reload it shows as "Касса № 0".
            // Otherwise the title is the register name, then ", " and the terminal name if there
            // is one.
            await _kkt.SaveHereAsync(Url, User,
                                    string.IsNullOrEmpty(Password) ? null : Password,
                                    device.Number, terminal?.Number,
                                    device == AnyRegister ? null
                                    : device.Name + (terminal is null ? "" : ", " + terminal.Name));
            // Reloading runs under the loading flag, so resetting the toggles does not start
            // SaveOptionsAsync and overwrite the Status set next.
            await LoadAsync();
            Status = "Сохранено: чеки печатает касса этого компьютера" +
                     (terminal is null ? "." : ", карты — через терминал.");
            // Проверяем сразу: недоступная касса иначе всплыла бы только при первом закрытии заказа.
            await Check();
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Check()
    {
        try
        {
            // A null state means this computer has no register. Errors go to StateText, so the
            // Status set by Save stays.
            var st = await _kkt.StateAsync();
            StateText = st?.Text ?? "К этому компьютеру касса не подключена.";
        }
        catch (ServiceException ex) { StateText = ex.Message; }
    }
}
