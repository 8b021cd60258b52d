/*
 * Builds the dialog for pasting a license key from a precomputed KeyPreview. Its changes become
 * before/after rows, and its flags pick the title, button caption, intro and warning texts. Saving
 * passes the raw key text to LicenseService.ApplyAsync and keeps the returned state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Licensing;
using VelvoRix.Services.Licensing;

namespace VelvoRix.App.ViewModels;

/// <summary>Строчка таблицы «до / после» в окне вставки ключа.</summary>
public sealed record KeyCompareRow(string What, string Before, string After, bool Changed, bool IsLoss);

/// <summary>Вставка нового ключа: показывает таблицу «до / после», применяет ключ.</summary>
public class KeyCompareViewModel : EditorViewModel
{
    private readonly LicenseService licenseService;
    /// <summary>
    /// The raw key is what gets applied on save; the preview only drives what the dialog shows.
    /// </summary>
    private readonly string keyText;

    public KeyCompareViewModel(LicenseService license, KeyPreview preview, string text)
    {
        licenseService = license;
        keyText = text;
        Preview = preview;
        // Rows are built once here. An unchanged item shows a fixed placeholder instead of its
        // After value, and the Changed and IsLoss flags are carried through.
        Rows = new List<KeyCompareRow>(System.Linq.Enumerable.Select(preview.Changes,
            c => new KeyCompareRow(c.What, c.Before, c.Changed ? c.After : "без изменений", c.Changed, c.IsLoss)));
    }

    public KeyPreview Preview { get; }

    /// <summary>
    /// A key of another license names only its number; otherwise the title also shows the issue
    /// date formatted as dd.MM.yyyy.
    /// </summary>
    public override string Title => Preview.OtherLicense
        ? $"Ключ другой лицензии — № {Preview.Key.LicenseNumber}"
        : $"Новый ключ лицензии № {Preview.Key.LicenseNumber} от {Preview.Key.IssuedOn:dd.MM.yyyy}";

    public override string SubmitCaption =>
        Preview.OtherLicense ? "Заменить лицензию" : "Применить";

    /// <summary>
    /// This is null unless the preview says the key turns the program into an organization's.
    /// </summary>
    public string? Becomes => Preview.BecomesOrganization
        ? $"Программа станет программой организации: в реквизитах — ИНН {Preview.Key.Inn}, появятся закрывающие документы (счёт, акт, УПД). " +
          "Адрес, банк и остальное заполните потом в Настройки → «Сервис и реквизиты». Программа откроется заново."
        : null;

    public override double DialogWidth => 600;

    /// <summary>
    /// The null-forgiving access assumes Current is set whenever OtherLicense is true.
    /// </summary>
    public string Intro => Preview.OtherLicense
        ? $"Сейчас работает лицензия № {Preview.Current!.LicenseNumber}. Заменить её лицензией № {Preview.Key.LicenseNumber}?"
        : "Что изменится:";

    public IReadOnlyList<KeyCompareRow> Rows { get; }

    /// <summary>Внимание: новый ключ «меньше» текущего.</summary>
    public string? Loss => Preview.HasLoss
        ? "В новом ключе меньше, чем сейчас: " + string.Join("; ",
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Preview.Changes, c => c.IsLoss),
                LossOf)) +
          ". Если это ошибка — не применяйте ключ и напишите продавцу."
        : null;

    /// <summary>Что именно теряется — для строчки внимания.</summary>
    private string LossOf(LicenseChange change) => change.What switch
    {
        "Дополнения" => "пропадёт " + string.Join(", ",
            LicenseModules.Known(Preview.Current?.Modules)
                .Except(LicenseModules.Known(Preview.Key.Modules))
                .Select(m => $"«{VelvoRix.Licensing.LicenseModules.Find(m).Name}»")),
        "Срок" => "срок короче — " + change.After,
        "Редакция" => change.After + " вместо " + change.Before,
        _ => change.What.ToLowerInvariant() + " — " + change.After
    };

    /// <summary>Новое состояние после применения.</summary>
    public LicenseState? State { get; private set; }

    /// <summary>
    /// State is assigned only after ApplyAsync completes; if it throws, State keeps its previous
    /// value, null at first.
    /// </summary>
    protected override async Task SaveAsync() => State = await licenseService.ApplyAsync(keyText);
}
