/*
 * Runs the dialog for one work order's closing documents. OpenAsync loads the order's document
 * info first and opens the dialog only if that load succeeds; otherwise it shows a warning. Most
 * displayed properties are computed from the cached _info snapshot. Every action that changes
 * documents on the service side ends with ReloadAsync, which refetches _info for the selected set
 * and raises the matching change notifications. RunAsync routes service failures into the
 * inherited Error text. SaveAsync writes nothing, so submitting performs no save.
 */
using System.Diagnostics;
using System.IO;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>«Документы по наряду».</summary>
public partial class ClosingDocumentsViewModel : EditorViewModel
{
    private readonly ClosingDocumentService _documents;
    private readonly WorkOrderPrintService _print;
    private readonly SettingsService _settings;
    private readonly int _orderId;
    /// <summary>
    /// Snapshot returned by InfoAsync; ReloadAsync replaces it as a whole rather than patching
    /// fields.
    /// </summary>
    private ClosingDocumentsInfo _info;
    /// <summary>
    /// True only while the constructor assigns the initial selection, so that assignment is not
    /// written back to the service.
    /// </summary>
    private bool _loading;
    private string? _savedFile;

    private ClosingDocumentsViewModel(ClosingDocumentService documents, WorkOrderPrintService print, SettingsService settings, int orderId, ClosingDocumentsInfo info)
    {
        (_documents, _print, _settings, _orderId, _info) = (documents, print, settings, orderId, info);
        _loading = true;
        // DocsChoices has one entry per defined ClosingDocs value, so First finds the choice
        // matching the stored value whenever that value is a defined member.
        SelectedDocs = DocsChoices.First(d => d.Value == info.Docs);
        _loading = false;
    }

    public static async Task OpenAsync(ClosingDocumentService documents, WorkOrderPrintService print, SettingsService settings, int orderId)
    {
        ClosingDocumentsInfo info;
        // The first load passes no document set; ReloadAsync later passes the user's current
        // selection.
        try { info = await documents.InfoAsync(orderId); }
        catch (ServiceException e) { Dialogs.Warning(e.Message); return; }
        EditDialog.Open(new ClosingDocumentsViewModel(documents, print, settings, orderId, info));
    }

    public override string Title => $"Документы по наряду № {_orderId}";
    public override string SubmitCaption => "Закрыть";
    public override bool CanCancel => false;
    public override double DialogWidth => 640;

    public string Client => _info.Client;

    /// <summary>Какие документы отдаём клиенту.</summary>
    public IReadOnlyList<Choice<ClosingDocs>> DocsChoices { get; } =
        Enum.GetValues<ClosingDocs>().Select(d => new Choice<ClosingDocs>(d, AuditFormatter.EnumCaption(d))).ToList();

    [ObservableProperty]
    private Choice<ClosingDocs> selectedDocs = null!;

    /// <summary>
    /// Runs on every SelectedDocs change: it stores the choice for the order, then reloads so
    /// captions, warnings and XML availability follow the new set.
    /// </summary>
    async partial void OnSelectedDocsChanged(Choice<ClosingDocs> value)
    {
        if (_loading) return;
        await RunAsync(async () => { await _documents.SetClientDocsAsync(_orderId, value.Value); await ReloadAsync(); });
    }

    [ObservableProperty] private string? status;
    [ObservableProperty] private bool hasSavedFile;

    public string SetCaption => "Печатается: " + _info.SetCaption + ", по 2 экземпляра.";
    /// <summary>
    /// A null Number means no number has been assigned yet, so the explanatory text is shown
    /// instead of a number and date.
    /// </summary>
    public string NumberText => _info.Number is int number
        ? $"№ {number} от {_info.Date:dd.MM.yyyy} — так во всех документах и при повторной печати."
        : "Номер дадим при первой печати или выгрузке — следующий по порядку в этом году; дата — день проведения наряда (наряд в работе — сегодня).";

    public string? ChangedText => _info.Changed?.Text;
    public bool HasChanged => _info.Changed != null;

    /// <summary>
    /// Example: warnings ["A", "B"] give "• A\n• B"; an empty list gives null.
    /// </summary>
    public string? Warnings => _info.Warnings.Count == 0 ? null : "• " + string.Join("\n• ", _info.Warnings);

    /// <summary>
    /// XML export is offered only when the service reports no electronic problems; otherwise
    /// ElectronicText lists those problems.
    /// </summary>
    public bool CanXml => _info.ElectronicProblems.Count == 0;
    public string ElectronicText => _info.ElectronicProblems.Count > 0
        ? "Файл для ЭДО: " + string.Join(" ", _info.ElectronicProblems)
        : (_info.Electronic switch
        {
            UpdFunction.InvoiceAndTransfer => "Файл для ЭДО — УПД со статусом 1 (СЧФДОП), формат ФНС 5.03.",
            UpdFunction.Transfer => "Файл для ЭДО — УПД со статусом 2 (ДОП), формат ФНС 5.03.",
            _ => "Файл для ЭДО — счёт-фактура (СЧФ), формат ФНС 5.03; акт и накладная — на бумаге."
        }) + " Загрузите его у оператора ЭДО («Загрузить документ») и подпишите там электронной подписью.";

    [RelayCommand] private Task IntakeAct() => PrintPreviewWindow.ShowAsync(() => _print.IntakeActAsync(_orderId));
    [RelayCommand] private Task PaymentInvoice() => PrintPreviewWindow.ShowAsync(() => _documents.PaymentInvoiceAsync(_orderId));

    [RelayCommand]
    private async Task Closing()
    {
        // The reload runs after the preview window's task completes, so number, date and warnings
        // reflect what printing changed.
        await PrintPreviewWindow.ShowAsync(() => _documents.ClosingAsync(_orderId, SelectedDocs.Value));
        await RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private Task Reissue()
    {
        // Changed describes documents already handed out under an existing number; when it is null
        // there is nothing to reissue.
        var id = _info.Changed;
        if (id == null) return Task.CompletedTask;
        if (!Dialogs.Confirm($"Выдать документы № {id.Number} от {id.Date:dd.MM.yyyy} заново — с нынешним содержанием наряда и реквизитов?\n\n"
                + "Под этим номером клиенту уже отданы документы на " + Money.FormatRub(id.Issued) + ": замените их у клиента (и у его бухгалтера). Это попадёт в журнал действий.", false))
            return Task.CompletedTask;
        return RunAsync(async () => { await _documents.ReissueAsync(_orderId); await ReloadAsync(); });
    }

    [RelayCommand]
    private Task Xml() => RunAsync(async () =>
    {
        // Flow: build the XML, pick a start folder, let the user choose a path, write the bytes,
        // remember that folder, then reload.
        var xml = await _documents.XmlAsync(_orderId, SelectedDocs.Value, "АвтоСервис " + AppUpdater.CurrentVersion);
        var folder = await _settings.GetAsync("Documents.EdoFolder");
        // A missing or deleted saved folder falls back to an "ЭДО" subfolder of My Documents,
        // which is created if it does not exist.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            Directory.CreateDirectory(folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ЭДО"));
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить файл для ЭДО",
            Filter = "XML (*.xml)|*.xml",
            InitialDirectory = folder,
            FileName = xml.FileName
        };
        // Cancelling the save dialog leaves the file, the folder setting and the status untouched.
        if (dialog.ShowDialog() != true) return;
        await File.WriteAllBytesAsync(dialog.FileName, xml.Content);
        // The folder actually chosen becomes the start folder for the next export.
        await _settings.SetAsync("Documents.EdoFolder", Path.GetDirectoryName(dialog.FileName)!);
        // OpenFolder reads this path to highlight the saved file in Explorer.
        _savedFile = dialog.FileName;
        HasSavedFile = true;
        Status = "Сохранено: " + dialog.FileName;
        await ReloadAsync();
    });

    [RelayCommand]
    private void OpenFolder()
    {
        // The "/select," argument opens the containing folder with the file selected.
        if (_savedFile != null)
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _savedFile + "\"") { UseShellExecute = true });
    }

    /// <summary>Сохранять нечего — всё делают кнопки окна.</summary>
    protected override Task SaveAsync() => Task.CompletedTask;

    private async Task ReloadAsync()
    {
        _info = await _documents.InfoAsync(_orderId, SelectedDocs.Value);
        OnPropertyChanged(nameof(SetCaption)); OnPropertyChanged(nameof(NumberText));
        OnPropertyChanged(nameof(Warnings)); OnPropertyChanged(nameof(CanXml));
        OnPropertyChanged(nameof(ElectronicText)); OnPropertyChanged(nameof(ChangedText)); OnPropertyChanged(nameof(HasChanged));
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Error is cleared before each action; only ServiceException is turned into Error text,
        // and any other exception propagates.
        try { Error = null; await action(); }
        catch (ServiceException e) { Error = e.Message; }
    }
}
