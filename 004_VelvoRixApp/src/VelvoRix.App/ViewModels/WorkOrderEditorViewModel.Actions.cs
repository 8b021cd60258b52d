/*
 * Handles the work-order editor's searches and its actions: closing the order and taking payment.
 * Typing in the work search lists catalog matches and may add an AI-suggested entry, then starts
 * an AI refinement in the background. Typing in the part search runs a product query in the
 * background. Closing and payment both save a new or unsaved order first. After each succeeds, the
 * order is reloaded from the services instead of being patched locally.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Карточка наряда: клиент и авто, список работ, списание запчастей, итог, печать, оплата.</summary>
public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    private static readonly Employee NoExecutor = new() { Id = 0, FullName = "не назначать" };
    private static readonly System.Globalization.CultureInfo RuCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    // Поиск работ: сначала каталог (по именам и словам), потом умный поиск ИИ.
    partial void OnWorkSearchChanged(string value)
    {
        // Опустели строку поиска и выбора позиции сейчас нет — отпускаем запомненную, чтобы панель вернулась к общему набору.
        if (string.IsNullOrWhiteSpace(value) && _picking == 0) { _taking = null; ForgetPieces(); }
        // The text counts as a piece query only when it equals the remembered _pieceQuery. Piece
        // queries use RecommendationWorks.Find with at most 12 results. Other text keeps a work
        // only if every normalized word appears in its normalized name, with at most 30 results.
        var piece = value is not null && value == _pieceQuery;
        var byWords = string.IsNullOrWhiteSpace(value) ? [] : piece
            ? RecommendationWorks.Find(_catalog, w => w.Name, value, 12)
            : TypedSearch.Filter(_catalog, value, (w, text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(SearchNormalizer.Key).Where(k => k.Length > 0).All(word => SearchNormalizer.Key(w.Name).Contains(word))).Take(30).ToList();
        // An AI entry is offered only when the text's normalized key has at least 3 characters.
        // That entry has no Work, only an offered name, and always comes after the catalog
        // matches.
        var needAi = VelvoRix.Services.Ai.SmartSearchService.Key(value!).Length >= 3;
        List<WorkPick> picks = [];
        picks.AddRange(byWords.Select(w => new WorkPick(w, false, null)));
        picks.AddRange(needAi ? [new WorkPick(null, false, VelvoRix.Services.Ai.SmartSearchService.OfferName(value!, []))] : []);
        WorkSuggestions = picks;
        // The refinement is given the works already shown as suggestions, plus whether this was a
        // piece query.
        if (needAi) _smartSearch.Run(() => SearchWorksByAiAsync(value!));
    }

    /// <summary>Умный поиск по набранному: к найденному по словам — подсказки ИИ.</summary>
    private System.Threading.Tasks.Task SearchWorksByAiAsync(string value) =>
        RefineWorkQueryAsync(value, [.. (WorkSuggestions ?? []).Select(p => p.Work).OfType<Work>()], value == _pieceQuery);

    partial void OnPartSearchChanged(string value)
    {
        // Empty or blank text clears the list and never queries products.
        if (string.IsNullOrWhiteSpace(value)) { PartSuggestions = []; return; }
        _partSearch.Run(async () =>
        {
            // This reads PartSearch when the task runs, not the value that triggered it, so it
            // searches whatever text is current then.
            var found = await _s.Products.SearchAsync(PartSearch, null, false);
            PartSuggestions = found.Take(30).ToList();
        });
    }

    private System.Threading.Tasks.Task RunSaveAsync()
    {
        return RunAsync(SaveCoreAsync, "Сохранено.");
    }

    private System.Threading.Tasks.Task RunSaveAgainAsync() => RunAsync(SaveCoreAsync, "Сохранено.");

    /// <summary>Проводит наряд, перед этим сохранив его; клиенту-компании предлагает закрывающие документы.</summary>
    [RelayCommand]
    private Task CloseOrderAsync()
    {
        return RunAsync(async () =>
        {
            // Closing needs a saved order, so a new one (_id 0) or one with unsaved changes is
            // saved first.
            if (IsDirty || _id == 0) await SaveCoreAsync();
            // Declining any confirmation aborts the whole action by throwing
            // OperationCanceledException.
            if (Works.Any(w => w.Executors.Count == 0) && !Dialogs.Confirm("У некоторых работ не указан исполнитель — зарплата за них никому не начислится. Всё равно провести наряд?")) throw new OperationCanceledException();
            var incoming = await _s.Orders.NotArrivedAsync(_id);
            if (incoming.Count > 0 && !Dialogs.Confirm("Эти запчасти ещё не поступили от поставщика:\n\n• " + string.Join("\n• ", incoming) + "\n\nПровести наряд всё равно?")) throw new OperationCanceledException();
            var allowFleetOverrun = false;
            var allowOverpayment = false;
            // Each overridable exception is confirmed once, and the call is retried with its flag
            // set. Because of the when filters, a repeat of the same exception propagates. So a
            // fleet-limit error followed by an overpayment error makes three CloseAsync calls at
            // most.
            while (true)
            {
                try { await _s.Orders.CloseAsync(_id, allowFleetOverrun, allowOverpayment); break; }
                catch (VelvoRix.Services.Fleet.FleetLimitException ex) when (ex.CanOverride && !allowFleetOverrun)
                {
                    if (!Dialogs.Confirm(ex.Message)) throw new OperationCanceledException();
                    allowFleetOverrun = true;
                }
                catch (OverpaidException ex) when (!allowOverpayment)
                {
                    if (!Dialogs.Confirm(ex.Message)) throw new OperationCanceledException();
                    allowOverpayment = true;
                }
            }
            await LoadAsync(_id);                       // стоимость МОЖЕТ сместиться (новая ставка) — не мутируем локально
            if (Client?.Type == ClientType.Company && !_s.Organizations.IsPrivate                                   // частное лицо и ИП без НДС счёта/УПД не выставляют
                && !(_isContract && _monthlyDocs)                                                                    // по окончательному расчёту выйдет ОДИН УПД, не два
                && Dialogs.Confirm("Наряд проведён. Напечатать закрывающие документы и подготовить файл для ЭДО?"))
                await ClosingDocumentsViewModel.OpenAsync(_s.Documents, _s.Print, _s.Settings, _id);
        }, "Наряд проведён.");
    }

    /// <summary>Принять оплату: наряд сперва сохраняется; о чеке — в строке состояния.</summary>
    private System.Threading.Tasks.Task TakePaymentAsync() => RunMoneyAsync(OpenPaymentAsync, "Оплата принята.");

    [RelayCommand] private async Task<string?> OpenPaymentAsync()
    {
        if (IsDirty || _id == 0) await SaveCoreAsync();
        var order = await _s.Orders.GetAsync(_id);
        // Orders tied to a contract cannot be paid into cash accounts.
        var accounts = order.ContractId is null ? CashAccounts : CashAccounts.Where(c => c.Type != CashAccountType.Cash).ToList();
        // The amount due is clamped at zero. For example, a total of 5000 with 6000 already paid
        // gives 0, not -1000.
        var editor = new PaymentEditorViewModel(_s.Payments, _id, System.Math.Max(0L, order.Total - order.PaidTotal), accounts,
            order.Client?.Type == ClientType.Company && order.ContractId is null, false, await MarkingScanViewModel.ForAsync(order));
        // Cancelling the dialog stops here, before any receipt handling or reload.
        if (!EditDialog.Open(editor)) throw new OperationCanceledException();
        // The string from KktUi becomes this method's result. TakePaymentAsync hands it on through
        // RunMoneyAsync.
        var result = await KktUi.AfterAsync(editor.Saved?.Id);
        await LoadAsync(_id);
        return result;
    }
}
