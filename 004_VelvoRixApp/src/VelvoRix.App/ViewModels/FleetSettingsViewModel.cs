using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Правила договоров с автопарками. <see cref="SelectedPc"/> — компьютер, на котором ведут договоры: на нём
/// и только на нём раздел «Автопарки» и эти настройки. Без выбранного компьютера договоры ведут на любом.
/// </summary>
public partial class FleetSettingsViewModel : ObservableObject
{
    /// <summary>Первая строка списка компьютеров: договоры могут вести на любом компьютере этой базы.</summary>
    public const string AnyPc = "На любом компьютере";

    /// <summary>Список компьютеров: первая строка — <see cref="AnyPc"/>, дальше компьютеры базы.</summary>
    [ObservableProperty] private List<string> _pcChoices = new();

    /// <summary>Компьютер, на котором ведут договоры. «Null» и <see cref="AnyPc"/> — любой компьютер.</summary>
    [ObservableProperty]
    private string? _selectedPc;

    /// <summary>Переключатели слушают пользователя. Перерисовка списка компьютеров и загрузка настроек меняют
    /// их сами — тогда сохранять нельзя.</summary>
    private bool _loading;

    /// <summary>Закрывающие документы по договорам автопарков — сводные за месяц, а не по каждому наряду.</summary>
    [ObservableProperty] private bool _monthly;

    /// <summary>Долг больше лимита не запрещает приём, а только спрашивает.</summary>
    [ObservableProperty] private bool _warn;

    /// <summary>Новые машины автопарка можно добавлять и на приёмке, а не только в разделе «Автопарки».</summary>
    [ObservableProperty] private bool _carsAtReception;

    private readonly FleetService _fleet;

    public FleetSettingsViewModel(FleetService fleet) => _fleet = fleet;

    /// <summary>Менять настройки можно только на компьютере, где ведутся договоры.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsElsewhere))]
    private bool _canChange;

    public bool IsElsewhere => !CanChange;

    /// <summary>На одном компьютере переключаться не на что, и список компьютеров здесь не нужен.</summary>
    [ObservableProperty] private bool _single;

    /// <summary>Где ведутся договоры — пояснение для окна.</summary>
    [ObservableProperty] private string _placeText = "";

    [ObservableProperty] private string? _status;

    private void Changed()
    {
        // Saves only on a user change, and only on the computer where contracts are kept. The save
        // is not awaited, and its errors appear in Status.
        if (!_loading && CanChange) _ = SaveAsync();
    }

    public async Task LoadAsync()
    {
        _loading = true;
        // The finally block clears _loading even if loading fails. Otherwise every later toggle
        // would be ignored and never saved.
        try { await LoadCoreAsync(); } finally { _loading = false; }
    }

    private async Task LoadCoreAsync()
    {
        var settings = await _fleet.GetSettingsAsync();
        var place = await _fleet.PlaceAsync();
        Single = place.Single;
        CanChange = place.Here;

        var any = AnyPc;
        var pcs = await _fleet.PcChoicesAsync();
        // Capacity is 1 + pcs.Count, for the AnyPc line plus the computers.
        var choices = new List<string>(1 + pcs.Count) { any };
        choices.AddRange(pcs);
        PcChoices = choices;

        // A stored null is shown as AnyPc. SaveAsync maps AnyPc back to null.
        SelectedPc = settings.Pc ?? any;
        Monthly = settings.Docs == FleetDocsMode.Monthly;
        Warn = settings.Limit == FleetLimitMode.Warn;
        CarsAtReception = settings.CarsAtReception;

        PlaceText = place.Single
            ? "Один компьютер — договоры, документы и оплаты по безналу ведутся на этом компьютере («"
              + place.ThisPc + "»)."
            : place.Here
                ? place.Pc is null
                    ? "Сейчас — на любом компьютере. Выберите компьютер бухгалтера, если договоры ведёт он: "
                      + "раздел «Автопарки» будет только там."
                    : "Договоры ведутся на этом компьютере («" + place.Pc
                      + "»): раздел «Автопарки» и эти настройки — только здесь."
                : "Договоры ведутся на компьютере «" + place.Pc
                  + "»: раздел «Автопарки» и эти настройки — там. Правила договоров (машины из списка, "
                  + "наряды в долг, лимит) действуют на всех компьютерах.";
    }

    private async Task SaveAsync()
    {
        try
        {
            await _fleet.SaveSettingsAsync(new FleetSettings(
                SelectedPc == AnyPc ? null : SelectedPc,
                Monthly ? FleetDocsMode.Monthly : FleetDocsMode.PerOrder,
                Warn ? FleetLimitMode.Warn : FleetLimitMode.Forbid,
                CarsAtReception));
            // Reloads under _loading, so the values it reassigns do not trigger another save.
            // CanChange and the place text may change after the computer has changed.
            await LoadAsync();
            Status = "Сохранено: " + (Monthly ? "закрывающие документы по договорам — сводные за месяц" : "закрывающие документы — по каждому наряду")
                + (Warn ? ", долг больше лимита — с вопросом" : ", долг больше лимита — запрет")
                + (CarsAtReception ? ", новые машины парка — и на приёмке." : ", новые машины парка — в разделе «Автопарки».");
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    /// <summary>Перенос договоров на этот компьютер, когда прежний сломался или заменён: раздел «Автопарки» и
    /// эти настройки переезжают сюда, а на прежнем пропадают.</summary>
    [RelayCommand]
    private async Task MoveHere()
    {
        if (!Dialogs.Confirm("Перенести договоры автопарков на этот компьютер? Раздел «Автопарки» и эти настройки будут "
            + "здесь, а на прежнем компьютере пропадут. Так делают, если тот компьютер сломался или заменён.", false)) return;
        try
        {
            await _fleet.MoveHereAsync();
            await LoadAsync();
            Status = "Договоры автопарков ведутся теперь на этом компьютере. Плитка «Автопарки» — на Главной.";
        }
        catch (ServiceException ex) { Status = ex.Message; }
    }

    partial void OnSelectedPcChanged(string? oldValue, string? newValue)
    {
        // Ignored while loading, for null, and when nothing changed, so a programmatic
        // reassignment neither asks nor saves.
        if (_loading || newValue is null || newValue == oldValue) return;
        // Choosing any computer, or this one (compared ignoring case), needs no confirmation.
        // Choosing another computer removes the section from here, so it is confirmed first.
        if (newValue != AnyPc
            && !string.Equals(newValue, _fleet.ThisPcName, StringComparison.OrdinalIgnoreCase)
            && !Dialogs.Confirm("Договоры автопарков будут вестись на компьютере «" + newValue + "»: раздел «Автопарки» и "
                + "эти настройки будут только там, а здесь пропадут. Выбрать его?", false))
        {
            // The revert runs under _loading, so it re-enters this handler without asking again or
            // saving.
            _loading = true;
            SelectedPc = oldValue;
            _loading = false;
            return;
        }
        Changed();
    }

    partial void OnMonthlyChanged(bool value) => Changed();

    partial void OnWarnChanged(bool value) => Changed();

    partial void OnCarsAtReceptionChanged(bool value) => Changed();
}
