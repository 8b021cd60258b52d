/*
 * Builds a licence request to the seller for one of several actions and hands it over as a
 * prefilled mail or through the clipboard. The constructor fixes the action, the edition and the
 * priced term choices. LoadAsync then reads the licence state and organization details, builds the
 * package choices, fills contacts and intro text, and makes the first preview. Any change to a
 * term, package, contact or INN field recomputes the total and starts an unawaited preview, and a
 * counter lets only the newest preview write the request text. Copy and SaveAsync build the final,
 * non-draft request, and OpenAsync runs construction, loading and the dialog in that order.
 */
using System.Diagnostics;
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

/// <summary>
/// Заявка продавцу на лицензию: купить, продлить, докупить пакет
/// дополнений, перейти на «Мульти», перенести на этот компьютер или
/// переоформить на ИНН. Основная кнопка открывает письмо с заявкой в
/// почтовой программе; если она не открылась — заявка копируется в буфер
/// обмена, и её можно вставить в письмо или сообщение.
/// </summary>
public partial class LicenseRequestViewModel : EditorViewModel
{
    private readonly LicenseService _license;
    private readonly OrganizationService _organizations;
    /// <summary>
    /// Fixed at construction and used only for pricing the licence in UpdateTotal, so a later
    /// change of organization type does not reprice this dialog.
    /// </summary>
    private readonly LicenseEdition _edition;
    /// <summary>Пакет, который отметить сразу при открытии окна.</summary>
    private string? _wanted;
    /// <summary>Каждое переключение пересчитывает заявку — ответы идут не
    /// по порядку, и верить надо только последнему.</summary>
    private int _previews;

    /// <summary>Что делает заявка — задаётся при открытии окна.</summary>
    public LicenseAction Action { get; }

    /// <summary>
    /// Read anew on every access from the service's current state; null when there is no state yet
    /// or the state holds no key.
    /// </summary>
    private LicenseKey? Key => _license.Current?.Key;

    /// <summary>Пакеты к выбору: уже купленные отмечены сразу.</summary>
    public IReadOnlyList<PackageChoice> Packages { get; private set; } = [];

    public LicenseRequestViewModel(LicenseService license, OrganizationService organizations,
        LicenseAction action, string? wanted = null)
    {
        _license = license;
        _organizations = organizations;
        _wanted = wanted;
        Action = action;
        // A renewal with an existing key keeps that key's edition; every other action, or a
        // renewal without a key, takes the edition from whether the organization is private.
        var edition = action == LicenseAction.Renew && Key is { } key ? key.Edition
            : Editions.For(organizations.IsPrivate);
        _edition = edition;
        Terms = KeyTerms.Offered(edition).Select(t => new TermChoice(t,
            LicensePrices.TermText(edition, t, action == LicenseAction.Renew))).ToList();
        // Reacts only when a term becomes checked, so switching from one term to another
        // recalculates once rather than also on the uncheck of the old one.
        foreach (var term in Terms)
            term.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TermChoice.IsChecked) && term.IsChecked) TermChanged(); };
    }

    /// <summary>
    /// Every action other than the five listed falls to the purchase title; for those five the
    /// number is empty if there is no key.
    /// </summary>
    public override string Title => Action switch
    {
        LicenseAction.Renew => $"Продлить лицензию № {Key?.LicenseNumber}",
        LicenseAction.AddModules => $"Докупить пакет дополнений — лицензия № {Key?.LicenseNumber}",
        LicenseAction.Multi => $"Перейти на «Мульти» — лицензия № {Key?.LicenseNumber}",
        LicenseAction.Move => $"Перенести лицензию № {Key?.LicenseNumber} на этот компьютер",
        LicenseAction.ToInn => $"Переоформить лицензию № {Key?.LicenseNumber} на ИНН",
        _ => "Купить лицензию"
    };

    public override double DialogWidth => 620;

    /// <summary>Можно ли отправить заявку письмом — адрес продавца задан.</summary>
    public bool CanMail => !string.IsNullOrWhiteSpace("support@vendor.example");

    /// <summary>Кнопка отправки — от того, куда уходит заявка.</summary>
    public override string SubmitCaption => CanMail ? "Отправить письмом…" : "Скопировать заявку";

    [ObservableProperty]
    public partial string? Intro { get; set; } = "";

    /// <summary>
    /// Section visibility per action: a new purchase shows edition, term and packages; a renewal
    /// shows only the term; adding modules shows only packages; Multi, Move and ToInn show none of
    /// the three.
    /// </summary>
    public bool ShowsEdition => Action == LicenseAction.New;
    public bool ShowsTerm => Action is LicenseAction.New or LicenseAction.Renew;
    public bool ShowsModules => Action is LicenseAction.New or LicenseAction.AddModules;

    /// <summary>Контакты нужны только новой покупке: у остальных заявок
    /// ключ уже есть.</summary>
    public bool ShowsContacts => Action == LicenseAction.New;

    /// <summary>Переоформление на ИНН — заявке нужны новый ИНН и название.</summary>
    public bool ShowsInn => Action == LicenseAction.ToInn;

    [ObservableProperty]
    private string? newInn;

    [ObservableProperty]
    private string? newName;

    [ObservableProperty] public partial string? EditionText { get; set; }

    /// <summary>Сроки к выбору — с ценой каждого.</summary>
    public IReadOnlyList<TermChoice> Terms { get; }

    [ObservableProperty] public partial string? UntilText { get; set; }

    /// <summary>Подпись к пакетам: докупить — отдельная цена, при покупке
    /// вместе с лицензией пакет дешевле.</summary>
    public string PackagesCaption => Action == LicenseAction.AddModules
        ? "Что докупить — пакет отдельно от лицензии: "
          + LicensePrices.Rubles(7000)
        : "Пакеты дополнений — по желанию: вместе с лицензией "
          + $"{LicensePrices.Rubles(5000)} за пакет, "
          + $"отдельно — {LicensePrices.Rubles(7000)}";

    [ObservableProperty] public partial string? TotalText { get; set; }
    [ObservableProperty]
    private string? email;
    [ObservableProperty]
    private string? phone;

    /// <summary>Куда придёт ключ — на почту из нынешнего ключа.</summary>
    public string? MailTo => Action != LicenseAction.New && Key is { } key
        ? $"Ключ придёт на {key.Email}." : null;

    [ObservableProperty] public partial string RequestText { get; set; } = "";
    /// <summary>
    /// Set only by SaveAsync and returned by OpenAsync when EditDialog.Open returns true.
    /// </summary>
    public string? Result { get; private set; }

    /// <summary>Статус «скопировано» — до следующего изменения заявки.</summary>
    [ObservableProperty]
    private string? copyStatus;

    /// <summary>Загружает ключ, пакеты и реквизиты организации и собирает
    /// первую заявку.</summary>
    public async Task LoadAsync()
    {
        // Uses the cached state when there is one; otherwise waits for a refresh, whose result is
        // then used for the key and today's date.
        var state = _license.Current ?? await _license.RefreshAsync();
        var key = state.Key;
        // Only the add-modules request counts modules the key already has; for every other action
        // the list is empty, so no package is pre-marked as owned.
        var had = Action == LicenseAction.AddModules && key is not null ? key.Modules : [];
        // One price for all packages, chosen by whether this is a new purchase, so every
        // PackageChoice built below gets the same price.
        var price = LicensePrices.Package(Action == LicenseAction.New);
        var wanted = LicensePackages.Of(_wanted);
        // Private organizations do not see packages marked for companies only; a package is
        // pre-checked if already owned or if it is the one asked for on opening.
        Packages = LicensePackages.All
            .Where(p => !_organizations.IsPrivate || !p.ForCompaniesOnly)
            .Select(p => new PackageChoice(p, price, had) { IsChecked = p.IsIn(had) || p.Id == wanted?.Id })
            .ToList();
        // Any property change on a package choice recomputes the total and starts a preview; the
        // preview is not awaited, and stale results are dropped by the ticket check in
        // PreviewAsync.
        foreach (var choice in Packages)
            choice.PropertyChanged += (_, _) => { UpdateTotal(); _ = PreviewAsync(); };
        OnPropertyChanged(nameof(Packages));
        // Cleared after use, so the requested package is pre-checked only on the first load.
        _wanted = null;
        var org = await _organizations.GetAsync();
        Email = org?.Email;
        Phone = org?.Phone;
        EditionText = _organizations.IsPrivate
            ? "«Соло» — лицензия частного мастера: один компьютер, до 2 работающих сотрудников вместе с вами. "
              + "Нужно больше компьютеров или сотрудников — напишите в поддержку."
            : "«Мульти» — лицензия организации или ИП: сколько угодно компьютеров в локальной сети и сотрудников.";
        // For a renewal the term is guessed from the key's issue and end dates; otherwise a year.
        // If that term is not offered for this edition, the first offered term is checked instead,
        // which runs TermChanged through the constructor's handler.
        var term = Action == LicenseAction.Renew && key is not null
            ? KeyTerms.Guess(key.IssuedOn, key.Until) : KeyTerm.Year;
        (Terms.FirstOrDefault(t => t.Term == term) ?? Terms[0]).IsChecked = true;

        // Every branch but New dereferences the key with !, so those actions expect a loaded key;
        // the default branch serves Move and uses the date until which the old key still works.
        Intro = Action switch
        {
            LicenseAction.New => "Выберите срок и дополнения. Заявка уйдёт продавцу, ключ придёт на вашу почту — его вводят здесь же, в «Лицензии».",
            LicenseAction.Renew => $"Сейчас: «{key!.EditionName}», {Term(key!, state!)}. " + (key.IsOverOn(state.Today)
                    ? "Новый срок считается с сегодняшнего дня."
                    : "Новый срок считается со дня после конца нынешнего — ни один день не пропадёт.")
                + (LicenseModules.Names(key.Modules) is { Length: > 0 } modules
                    ? $" {modules} — остаётся, платить за дополнения снова не нужно." : ""),
            LicenseAction.AddModules => $"Срок и редакция не меняются: «{key!.EditionName}», {Term(key, state)}. Пакет покупается навсегда: "
                + "при продлении лицензии его дополнения остаются без доплаты.",
            LicenseAction.Multi => "«Мульти» — несколько компьютеров в локальной сети, база на сервере. Срок и дополнения не меняются: "
                + $"{Term(key!, state)}"
                + (LicenseModules.Names(key!.Modules) is { Length: > 0 } all ? $", {all}." : "."),
            LicenseAction.ToInn => "Стали ИП или открыли организацию? Лицензия перейдёт на ИНН и станет «Мульти» — у организации она одна; срок и дополнения те же. Придёт ключ: введите его, и программа станет программой организации — с ИНН в реквизитах и закрывающими документами (адрес, банк и остальное заполните потом в «Реквизитах»).",
            _ => $"Лицензия выдана для другого компьютера ({key!.PcCode}). Придёт ключ для этого компьютера с тем же сроком; "
                + $"до {state.MoveEnds:dd.MM.yyyy} программа работает по прежнему ключу."
        };
        // Имя организации — заготовка из «Реквизитов»: его можно поправить.
        // У ИП — «ИП» и имя владельца.
        if (Action == LicenseAction.ToInn)
            NewName = org is null ? null : org.OwnerName is { } fio ? $"ИП {fio}" : org.Name;
        // Awaited last, after all fields are set, so the text shown at open reflects the complete
        // form; previews started by setting Email, Phone or NewName above carry older tickets and
        // are ignored.
        await PreviewAsync();
    }

    /// <summary>
    /// An expired key shows its end date; a current one shows the key's own term text.
    /// </summary>
    private static string Term(LicenseKey key, LicenseState state) => key.IsOverOn(state.Today)
        ? $"срок закончился {key.Until:dd.MM.yyyy}" : key.Term;

    /// <summary>
    /// Null when the term section is hidden, so those requests carry no term; when shown but
    /// nothing is checked, a year is assumed.
    /// </summary>
    private KeyTerm? ChosenTerm => ShowsTerm
        ? (Terms.FirstOrDefault(t => t.IsChecked)?.Term ?? KeyTerm.Year) : null;

    private void TermChanged()
    {
        // Only for a renewal: the new end is counted from NextStart of the current end and today,
        // and a null end date means an unlimited term.
        if (Action == LicenseAction.Renew && Key is { } key && _license.Current is { } state
            && ChosenTerm is { } term)
            UntilText = KeyTerms.Until(term, KeyTerms.NextStart(key.Until, state.Today))
                is { } until ? $"Будет: до {until:dd.MM.yyyy} включительно." : "Будет: бессрочно.";
        UpdateTotal();
        _ = PreviewAsync();
    }

    private void UpdateTotal()
    {
        // Packages already bought are excluded, so reselecting an owned package adds nothing to
        // the total or to the request.
        var chosen = Packages.Where(p => p.IsChecked && !p.Bought).ToList();
        var packages = chosen.Sum(p => p.Price);
        // The per-package price is taken from the first chosen package; with two chosen at 5000
        // each and a licence price L, the text reads L + 10000 total, the licence L and 2 packages
        // at 5000.
        var count = chosen.Count == 1 ? "пакет" : $"{chosen.Count} пакета по";
        var each = chosen.Count > 0 ? LicensePrices.Rubles(chosen[0].Price) : "";
        // A new purchase shows a total only when a term is chosen and the edition has a price for
        // it; adding modules shows one only with at least one package chosen; every other action
        // shows none.
        TotalText = Action switch
        {
            LicenseAction.New when ChosenTerm is { } term && LicensePrices.Of(_edition, term, false) is { } licence =>
                chosen.Count == 0 ? $"Итого: {LicensePrices.Rubles(licence)} — лицензия без дополнений."
                    : $"Итого: {LicensePrices.Rubles(licence + packages)} — лицензия {LicensePrices.Rubles(licence)} и {count} {each}.",
            LicenseAction.AddModules when chosen.Count > 1 => $"Итого: {LicensePrices.Rubles(packages)} — {count} {each}.",
            LicenseAction.AddModules when chosen.Count == 1 => $"Итого: {LicensePrices.Rubles(packages)}.",
            _ => null
        };
    }

    /// <summary>Собирается ровно тем, что уйдёт.</summary>
    private Task<LicenseRequest> RequestAsync(bool draft) => _license.RequestAsync(Action,
        ShowsContacts ? Email : null, ShowsContacts ? Phone : null, ChosenTerm,
        AppUpdater.CurrentVersion, Packages.Where(p => p.IsChecked && !p.Bought)
            .SelectMany(p => p.Package.Modules).ToList(), draft,
        NewInn, NewName);

    private async Task PreviewAsync()
    {
        // Any change hides the copied status, since the clipboard may no longer match the form.
        CopyStatus = null;
        // Each call takes a higher ticket; previews may finish out of order, and only the one
        // whose ticket is still the latest may write RequestText.
        var ticket = ++_previews;
        string text;
        // A draft request tolerates the half-filled form; a ServiceException message is shown in
        // place of the request so the user sees what is missing.
        try { text = (await RequestAsync(draft: true)).ToText("АвтоПост"); }
        // Неполная форма — нормальное состояние на полпути: вместо заявки
        // показываем, чего не хватает.
        catch (ServiceException ex) { text = ex.Message; }
        if (ticket == _previews) RequestText = text;
    }

    /// <summary>
    /// Generated hooks for the observable fields: editing the new INN or name, the email or the
    /// phone refreshes the preview.
    /// </summary>
    partial void OnNewInnChanged(string? value) => _ = PreviewAsync();

    partial void OnNewNameChanged(string? value) => _ = PreviewAsync();

    partial void OnEmailChanged(string? value) => _ = PreviewAsync();

    partial void OnPhoneChanged(string? value) => _ = PreviewAsync();

    [RelayCommand]
    private async Task Copy()
    {
        try
        {
            // Not a draft, so an incomplete form throws ServiceException here and its message goes
            // to Error instead of the copied status.
            Clipboard.SetText((await RequestAsync(draft: false)).ToText("АвтоПост"));
            CopyStatus = "Заявка скопирована — вставьте её в письмо или сообщение продавцу (Ctrl+V).";
            Error = null;
        }
        catch (ServiceException ex) { Error = ex.Message; }
    }

    protected override async Task SaveAsync()
    {
        // Built as a final request; a ServiceException from it is not caught here.
        var text = (await RequestAsync(draft: false)).ToText("АвтоПост");
        if (CanMail)
        {
            // Subject and body are escaped with Uri.EscapeDataString so spaces, line breaks and
            // Cyrillic text survive inside the mailto link.
            var url = $"mailto:{"support@vendor.example"}"
                + $"?subject={Uri.EscapeDataString(Title + " — АвтоПост")}&body={Uri.EscapeDataString(text)}";
            try
            {
                // UseShellExecute lets the system open the mailto link with its registered mail
                // handler; without one, Process.Start throws and the branch below takes over.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Result = "Письмо с заявкой открыто в почтовой программе — отправьте его. Ключ придёт на почту: введите его ниже.";
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Falls back to the clipboard so the request is still in the user's hands when no
                // mail program opened.
                Clipboard.SetText(text);
                Result = "Почтовая программа не открылась. Заявка скопирована — отправьте её на support@vendor.example (Ctrl+V).";
            }
        }
        else
        {
            Clipboard.SetText(text);
            Result = "Заявка скопирована — вставьте её в письмо или сообщение продавцу (Ctrl+V). Ключ придёт на почту: введите его ниже.";
        }
    }

    /// <summary>Собирает окно, готовит его и показывает.</summary>
    public static async Task<string?> OpenAsync(IServiceProvider services, LicenseAction action, string? module = null)
    {
        var dialog = new LicenseRequestViewModel(
            services.GetRequiredService<LicenseService>(), services.GetRequiredService<OrganizationService>(), action, module);
        // Loading runs before the dialog is shown, so packages, contacts and the first preview are
        // in place when it appears.
        await dialog.LoadAsync();
        return EditDialog.Open(dialog) ? dialog.Result : null;
    }
}
