/*
 * Builds the add-ons settings screen. After refreshing the license, it turns each module's state
 * into an AddonCard, adds one fixed AI assistant card, and composes the sales text shown in About.
 * Cards whose module currently works also carry a freshly loaded settings view model, chosen by
 * module id. The Try and Buy commands on each card call back into this view model, and a started
 * trial re-renders the whole list from the returned license state. The previous selection is
 * restored by module id rather than by object, because every reload creates new card objects.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Licensing;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Photos;
using VelvoRix.Services.Tires;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.ViewModels;

public partial class AddonsSettingsViewModel(LicenseService license, TireStorageService tires, 
    ClientMessageService messages, IMaxBotFactory maxBots, MessengerHost messenger, IServiceProvider services) : ObservableObject, ILoadable
{
    public ObservableCollection<object> Cards { get; } = [];

    [ObservableProperty]
    public partial object? SelectedCard { get; set; }

    /// <summary>Выбирает карточку ИИ-помощника, если она есть в списке.</summary>
    public void ShowAi()
    {
        // Before the first load there is no AI card, so the current selection is kept unchanged.
        SelectedCard = Cards.OfType<AiAddonCard>().FirstOrDefault() ?? SelectedCard;
    }

    /// <summary>
    /// Gives a card a key that stays the same across reloads. Anything other than the two card
    /// types has no id, so a null selection maps to null.
    /// </summary>
    private static string? IdOf(object? card) => card switch
    {
        AddonCard a => a.State.Module.Id,
        AiAddonCard => AiAddonCard.Id,
        _ => null
    };

    [ObservableProperty]
    public partial string? Status { get; set; }

    [ObservableProperty]
    public partial string About { get; set; } = "";

    private AiAddonCard? _ai;

    public async Task LoadAsync()
    {
        var state = await license.RefreshAsync();
        await ShowAsync(state);
    }

    private async Task ShowAsync(LicenseState state)
    {
        // Captured before the rebuild so the same add-on stays selected after its card object is
        // replaced.
        var chosen = IdOf(SelectedCard);
        var cards = new List<object>();
        var company = services.GetRequiredService<OrganizationService>().IsPrivate;
        // When IsPrivate is true, packages marked for companies only are dropped, and the same
        // test filters modules below. The About wording then depends on how many packages remain:
        // with exactly one, the singular sentence names it directly; with two or more, they are
        // joined by "; ".
        var packs = LicensePackages.All.Where(p => !company || !p.ForCompaniesOnly).ToList();
        About = (packs.Count == 1
                       ? $"Дополнения продаются пакетом: «{packs[0].Name}» — {packs[0].Contents}. "
                       : "Дополнения продаются пакетами: "
                         + string.Join("; ", packs.Select(p => $"«{p.Name}» — {p.Contents}"))
                         + ". ")
               + $"Цена пакета: {LicensePrices.PackagesText}. "
               + "Пакет покупается навсегда: приходит новый ключ лицензии с тем же сроком — его вводят в «Лицензии», "
               + "и дополнения сразу начинают работать, без перезапуска. "
               + "При продлении лицензии купленные пакеты остаются без доплаты. "
               + "Каждое дополнение можно один раз попробовать 14 дней.";
        foreach (var module in state.Modules.Where(m => !company || !LicenseModules.ForCompaniesOnly(m.Module.Id)))
        {
            // Settings are loaded only for modules that currently work. The others get null, so
            // HasSettings is false and no fields are shown.
            cards.Add(new AddonCard(module, this, module.Works ? await SettingsOfAsync(module.Module.Id) : null));
        }

        // The AI card is created once and reused across reloads, but its settings are reloaded
        // every time.
        _ai ??= new AiAddonCard(services.GetRequiredService<AiSettingsViewModel>());
        await _ai.Settings.LoadAsync();
        cards.Add(_ai);
        // Cards are collected into a local list first, so the visible collection is emptied and
        // refilled only after all awaits finish instead of staying half-built while loading.
        Cards.Clear();
        foreach (var card in cards)
        {
            Cards.Add(card);
        }
        // Falls back to the first card when the previous one is gone. The AI card is always added,
        // so the list is never empty here.
        SelectedCard = Cards.FirstOrDefault(c => IdOf(c) == chosen) ?? Cards.FirstOrDefault();
    }

    private async Task<object?> SettingsOfAsync(string module)
    {
        // Each call creates a new settings view model, so after a reload a card holds a new
        // instance. An id not listed here yields null.
        switch (module)
        {
            case "tires":
                var tireSettings = new TireSettingsViewModel(tires);
                await tireSettings.LoadAsync();
                return tireSettings;
            case "messages":
                var messageSettings = new MessagesSettingsViewModel(messages, maxBots, messenger);
                await messageSettings.LoadAsync();
                return messageSettings;
            case "fleet":
                var fleetSettings = new FleetSettingsViewModel(services.GetRequiredService<FleetService>());
                await fleetSettings.LoadAsync();
                return fleetSettings;
            case "kkt":
                var kktSettings = new KktSettingsViewModel(services.GetRequiredService<KktService>());
                await kktSettings.LoadAsync();
                return kktSettings;
            case "photos":
                var photoSettings = new PhotoSettingsViewModel(services.GetRequiredService<OrderPhotoService>(), services.GetRequiredService<ThisPc>(), services.GetRequiredService<AppPaths>());
                await photoSettings.LoadAsync();
                return photoSettings;
            default:
                return null;
        }
    }

    internal async Task TryAsync(AddonCard card)
    {
        // Nothing happens unless the user confirms.
        if (!Dialogs.Confirm($"Начать пробу дополнения «{card.Name}» на 14 дней — с сегодняшнего дня?\n\n"
                + "Проба бывает один раз. Когда она закончится, начатое можно будет довести до конца, а новое — после покупки.", false))
        {
            return;
        }
        try
        {
            var state = await license.TryModuleAsync(card.State.Module.Id);
            await ShowAsync(state);
            // Reads the end date from the refreshed state. If the module is missing there, the
            // date part comes out empty.
            Status = $"Проба «{card.Name}» началась: до {state.Module(card.State.Module.Id)?.Ends:dd.MM.yyyy} включительно.";
        }
        catch (ServiceException ex)
        {
            // Only ServiceException becomes a status message; other exceptions propagate to the
            // caller.
            Status = ex.Message;
        }
    }

    internal async Task BuyAsync(AddonCard card)
    {
        // With no current license, or one without a key, the request is for a new license that
        // includes this module. Otherwise it adds modules to the existing key.
        var action = license.Current?.Key == null ? LicenseAction.New : LicenseAction.AddModules;
        var done = await LicenseRequestViewModel.OpenAsync(services, action, card.State.Module.Id);
        // A null result leaves the previous status in place.
        if (done != null)
        {
            Status = done;
        }
    }
}

/// <summary>
/// Карточка ИИ-помощника в списке дополнений; её поля — настройки помощника.
/// </summary>
public sealed class AiAddonCard
{
    /// <summary>
    /// Must differ from every module id, since IdOf uses it to restore the selection.
    /// </summary>
    public const string Id = "ai";

    public AiAddonCard(AiSettingsViewModel settings)
    {
        Settings = settings;
    }

    public string Name => "ИИ-помощник";
    /// <summary>
    /// Fixed value: this card does not reflect any license state.
    /// </summary>
    public ModuleStatus Status => ModuleStatus.Trial;
    public string Badge => "Бесплатно, пока проверяем";
    public AiSettingsViewModel Settings { get; }
}

/// <summary>Одно дополнение в списке: название, состояние, поля и кнопки пробы и покупки.</summary>
public sealed partial class AddonCard(ModuleState state, AddonsSettingsViewModel owner, object? settings = null) : ObservableObject
{
    public ModuleState State { get; } = state;

    /// <summary>Поля дополнения на этом же экране; у дополнений без полей их нет.</summary>
    public object? Settings { get; } = settings;

    public bool HasSettings => Settings != null;

    public string Name => State.Module.Name;
    public string Summary => State.Module.Summary;
    public ModuleStatus Status => State.Status;

    /// <summary>
    /// Only the trial-related statuses show the state's title line.
    /// </summary>
    public string? Line => State.Status is ModuleStatus.ProgramTrial or ModuleStatus.Trial or ModuleStatus.TrialOver
        ? State.Title : null;

    public string Badge => State.Status switch
    {
        ModuleStatus.Active => "Подключено",
        ModuleStatus.ProgramTrial => "Пробный период",
        ModuleStatus.Trial => "Проба",
        ModuleStatus.TrialOver => "Проба закончилась",
        _ => "Не подключено"
    };

    /// <summary>Пакет, в который входит дополнение.</summary>
    public LicensePackage? Package => LicensePackages.Of(State.Module.Id);

    /// <summary>
    /// Shown only when the module belongs to a package and is not yet active.
    /// </summary>
    public string? PackageLine => Package is { } package && CanBuy
        ? $"Входит в «{package.Name}»: {package.Contents}. Цена пакета: {LicensePrices.PackagesText}."
        : null;

    /// <summary>
    /// Modules that are not connected fall through to the default branch, whose wording depends on
    /// whether a trial is allowed.
    /// </summary>
    public string Hint => State.Status switch
    {
        ModuleStatus.Active => "Куплено навсегда: при продлении лицензии остаётся без доплаты. Работает, пока действует лицензия.",
        ModuleStatus.ProgramTrial => "В пробный период программы работают все дополнения. Потом его можно попробовать ещё 14 дней — "
                              + "или купить пакет заранее: «Купить пакет…».",
        ModuleStatus.Trial => "Когда проба закончится, новое начать будет нельзя, а начатое можно будет довести до конца. "
                                     + "Чтобы работать дальше — «Купить пакет…».",
        ModuleStatus.TrialOver => "Начатое можно довести до конца, всё сделанное видно и печатается; новое — после покупки: «Купить пакет…».",
        _ => State.CanTry
            ? "Можно попробовать 14 дней — один раз. «Купить пакет…» — заявка продавцу: придёт новый ключ лицензии "
              + "со всеми дополнениями пакета, срок тот же; его вводят в «Лицензии», и дополнения сразу начинают работать."
            : "Попробовать дополнение можно, когда программа работает по лицензии. «Купить пакет…» — вместе с лицензией, так дешевле: пакет будет в заявке."
    };

    public bool CanTry => State.CanTry;
    public bool CanBuy => State.Status != ModuleStatus.Active;

    /// <summary>
    /// The owner rebuilds all cards after a successful trial, so this instance is replaced rather
    /// than updated.
    /// </summary>
    [RelayCommand]
    private Task Try() => owner.TryAsync(this);

    [RelayCommand]
    private Task Buy() => owner.BuyAsync(this);
}
