/*
 * Finds offers from other suppliers for the same goods that are cheaper by at least Threshold and
 * arrive no later than the current offer. FindAsync does this for rows chosen right now, and
 * CheckFollowedAsync does it for receipt lines still awaited from an external order. The results
 * for awaited lines are kept as one JSON State in settings, holding per-line check times, lines
 * already decided and open suggestions. LoadAsync reads that state and UpdateAsync writes it
 * through a change function. A person then acts on each suggestion: DismissAsync marks the line
 * done, ReorderAsync places the new order and reports how the old one can be cancelled, and
 * CancelOldAsync cancels the old position through the API.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Ищет у других поставщиков <b>то же самое, но дешевле</b> и не позже, чем обещал прежний поставщик.
///
/// <para>Найденное не подставляется тишком, а показывается человеку списком: перезаказать, отменить прежний заказ
/// или отказаться от предложения.</para>
/// </summary>
public sealed class CheaperReorderService(IDbContextFactory<AppDbContext> dbFactory, SupplierOrderingService ordering, SupplierApiService api, SettingsService settings,
    IEnumerable<ISupplierOrdersClient> clients, AppPaths paths, UserSession session, IClock clock,
    ILogger<CheaperReorderService> logger)
{
    /// <summary>Цена должна быть <b>ниже</b> на эту сумму — иначе копеечная разница и любая ошибка
    /// округления заводили бы предложение на каждую строку.</summary>
    public const long Threshold = 50000;

    /// <summary>
    /// Не чаще, чем раз в столько, одну и ту же строку сверяют с другими поставщиками.
    /// </summary>
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// The single settings key under which the whole State is stored; LoadAsync and UpdateAsync
    /// both use it.
    /// </summary>
    private const string Key = "Supplier.CheaperOffers";

    /// <summary>
    /// Web defaults give camel-case names and case-insensitive reading; the same options are used
    /// for loading, saving and the before/after text comparison in CheckFollowedAsync.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json
        = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <param name="Checked">Когда строку последний раз сверяли с другими поставщиками.</param>
    /// <param name="Done">Строки, по которым предложение уже приняли или отклонили, — иначе оно появлялось бы
    /// снова.</param>
    /// <param name="Suggestions">Предложения, которые ещё ждут решения человека.</param>
    private sealed record State(Dictionary<int, DateTime> Checked, List<int> Done, List<ReorderSuggestion> Suggestions)
    {
        /// <summary>
        /// A property, so each access builds new empty collections and a caller mutating one state
        /// never changes another.
        /// </summary>
        public static State Empty => new([], [], []);
    }

    /// <summary>
    /// Сравнивает выбранные предложения с предложениями остальных поставщиков и возвращает по каждому товару
    /// самое дешёвое из тех, что не хуже по сроку.
    /// </summary>
    public async Task<List<CheaperOffer>> FindAsync(int supplierId, IReadOnlyList<OfferRow> rows,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        // Only the date part is used, so arrival dates and the "after today" checks compare whole
        // days.
        var today = clock.Now.Date;
        // A row qualifies only if its chosen offer has a known arrival date strictly after today;
        // a row arriving today has no earlier date left to beat.
        var asked = rows.Where(r => r.Chosen?.Offer.Arrives(today) is { } arrives && arrives > today).ToList();
        // With nothing to compare, no supplier is asked at all.
        if (asked.Count == 0) return [];
        var found = new List<CheaperOffer>();
        var suppliers = await ordering.SuppliersAsync();
        foreach (var other in suppliers.Where(s => s.Id != supplierId))
        {
            List<OfferRow> answered;
            try
            {
                progress?.Report($"Сравниваю с «{other.Name}»…");
                // Each other supplier gets one request for all qualifying rows; Item1 is the list
                // of answered rows.
                answered = (await ordering.AskOffersAsync(other.Id,
                    asked.Select(r => new OrderWish(r.Product, r.Quantity)).ToList(), cancel: cancel)).Item1;
            }
            catch (ServiceException ex)
            {
                logger.LogInformation("The cheaper offers of «{Supplier}» are not known: {Message}",
                    other.Name, ex.Message);
                // A supplier that fails is logged and skipped, so one unreachable supplier does
                // not stop the comparison with the rest.
                continue;
            }
            // Zip pairs rows by position and stops at the shorter list, so the answers must come
            // back in the order of the wishes.
            foreach (var (row, answer) in asked.Zip(answered))
            {
                // The chosen offer's price and arrival date set the bar; Chosen is non-null
                // because of the filter on asked.
                var better = Better(answer.Offers, row.Quantity, row.Chosen!.Offer.Price, row.Chosen.Offer.Arrives(today), today);
                if (better != null)
                    found.Add(new CheaperOffer(row.Product, row.Quantity, other.Id, other.Name, better,
                        row.Chosen.Offer.Price, row.Chosen.Offer.Arrives(today)));
            }
        }
        // Several suppliers may beat the same product; for each product id the cheapest is kept,
        // e.g. 90000 and 85000 give 85000, and on a tie MinBy keeps the one found first.
        return found.GroupBy(f => f.Product.Id).Select(g => g.MinBy(f => f.Offer.Offer.Price)!).ToList();
    }

    private async Task<State> LoadAsync()
    {
        var text = await settings.GetAsync(Key);
        try
        {
            // Missing or empty text, or JSON that deserializes to null, yields an empty state.
            return string.IsNullOrEmpty(text)
                ? State.Empty
                : System.Text.Json.JsonSerializer.Deserialize<State>(text, Json) ?? State.Empty;
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable text is handed to KeepBrokenAsync before falling back to an empty state,
            // so every later call does not fail on the same text.
            await settings.KeepBrokenAsync(Key, text);
            return State.Empty;
        }
    }

    /// <summary>
    /// Passes State.Empty as the fallback and the change function to settings.UpdateJsonAsync, with
    /// the same JSON options as LoadAsync.
    /// </summary>
    private Task UpdateAsync(Func<State, State> change) => settings.UpdateJsonAsync(Key, State.Empty, change, Json);

    /// <summary>
    /// Сверяет ожидаемые от поставщиков строки с предложениями остальных поставщиков — одним запросом на все строки
    /// прежнего поставщика. Возвращает число новых предложений.
    /// </summary>
    public async Task<int> CheckFollowedAsync(CancellationToken cancel = default)
    {
        var today = clock.Now.Date;
        var suppliers = await ordering.SuppliersAsync();
        await using var db = await dbFactory.CreateDbContextAsync();
        // Only receipts still awaiting delivery that carry an external order id are considered.
        var pending = await db.Receipts.AsNoTracking()
            .Include(r => r.Lines).ThenInclude(l => l.Product)
            .Where(r => r.Delivery == ReceiptDelivery.Awaiting && r.ExternalOrderId != null)
            .ToListAsync(cancel);
        // A line is kept only if it is undelivered, not cancelled, and has an article, a product
        // and an expected date after today; a null ExpectedDate makes the comparison false.
        var lines = pending.SelectMany(r => r.Lines.Select(l => new { Receipt = r, Line = l, l.Product }))
            .Where(x => !x.Line.IsDelivered && !x.Line.IsCancelled && x.Line.SupplierArticle != null
                && x.Product != null && x.Line.ExpectedDate?.Date > today)
            .ToList();

        var state = await LoadAsync();
        // The snapshot is taken before pruning, so pruning alone also counts as a change worth
        // saving.
        var before = System.Text.Json.JsonSerializer.Serialize(state, Json);
        var waiting = lines.Select(x => x.Line.Id).ToHashSet();
        // Entries for lines no longer awaited are dropped, so the stored state only covers lines
        // still expected.
        state = state with
        {
            Checked = state.Checked.Where(c => waiting.Contains(c.Key)).ToDictionary(c => c.Key, c => c.Value),
            Done = state.Done.Where(waiting.Contains).ToList(),
            Suggestions = state.Suggestions.Where(s => waiting.Contains(s.LineId)).ToList(),
        };

        // A line is due if it is not done, has no open suggestion, and was never checked or was
        // checked at least RecheckAfter ago, e.g. checked at 09:00 makes it due again from 15:00.
        var due = lines.Where(x => !state.Done.Contains(x.Line.Id)
                && state.Suggestions.All(s => s.LineId != x.Line.Id)
                && (!state.Checked.TryGetValue(x.Line.Id, out var previous) || clock.Now - previous >= RecheckAfter))
            .ToList();
        var added = 0;
        // Query filters are ignored so the previous supplier still gets its name even when those
        // filters would hide its row.
        var names = await db.Suppliers.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.Name, cancel);
        // Due lines are grouped by the receipt's supplier: one request per other supplier covers
        // all of that supplier's lines, and the previous supplier itself is never asked.
        foreach (var group in due.GroupBy(x => x.Receipt.SupplierId))
        {
            foreach (var other in suppliers.Where(s => s.Id != group.Key))
            {
                List<OfferRow> asked;
                try
                {
                    asked = (await ordering.AskOffersAsync(other.Id,
                        group.Select(x => new OrderWish(x.Product!, x.Line.Quantity)).ToList(), cancel: cancel)).Item1;
                }
                catch (ServiceException ex)
                {
                    logger.LogInformation("The cheaper offers of «{Supplier}» are not known: {Message}",
                        other.Name, ex.Message);
                    continue;
                }
                foreach (var (x, row) in group.Zip(asked))
                {
                    // The line's own price and expected date are the bar to beat.
                    var better = Better(row.Offers, x.Line.Quantity, x.Line.Price, x.Line.ExpectedDate, today);
                    if (better == null) continue;
                    var keep = state.Suggestions.FindIndex(s => s.LineId == x.Line.Id);
                    // A later supplier in the same run replaces an existing suggestion only if it
                    // is strictly cheaper; on an equal price the first one stays.
                    if (keep >= 0 && state.Suggestions[keep].Price <= better.Offer.Price) continue;
                    var suggestion = new ReorderSuggestion(x.Receipt.Id, x.Line.Id, x.Product!.Id, x.Product.Title,
                        x.Line.Quantity, group.Key, names.GetValueOrDefault(group.Key) ?? "поставщик",
                        x.Receipt.ExternalOrderId, x.Line.Price, x.Line.ExpectedDate,
                        other.Id, other.Name, better.Article, better.Brand, better.Offer.StockId,
                        better.Offer.Price, better.Offer.Arrives(today), better.Offer.Multiplicity,
                        better.Offer.Place, clock.Now);
                    // A replacement updates the suggestion in place; only a newly added line
                    // counts toward the returned number.
                    if (keep >= 0) state.Suggestions[keep] = suggestion;
                    else { state.Suggestions.Add(suggestion); added++; }
                }
            }
            // Every line in the group is stamped as checked, even if some suppliers failed, so the
            // next attempt waits RecheckAfter.
            foreach (var x in group) state.Checked[x.Line.Id] = clock.Now;
        }
        // The state is saved only when its serialized text differs from the snapshot; new check
        // times alone are enough to trigger a save.
        if (System.Text.Json.JsonSerializer.Serialize(state, Json) != before) await UpdateAsync(fresh =>
        {
            // Done marks from the freshly stored state are merged in and limited to awaited lines.
            // Suggestions for done lines are dropped, so a dismissal made during this run is not
            // undone.
            var done = state.Done.Concat(fresh.Done).Distinct().Where(waiting.Contains).ToList();
            return new State(state.Checked, done, state.Suggestions.Where(s => !done.Contains(s.LineId)).ToList());
        });
        return added;
    }

    /// <summary>
    /// Самое дешёвое предложение, которого хватает по количеству, которое дешевле не меньше чем на
    /// <see cref="Threshold"/> и приедет не позже, чем <paramref name="arrives"/>; <c>null</c>, если срок прежнего
    /// предложения неизвестен.
    /// </summary>
    internal static OfferChoice? Better(IEnumerable<OfferChoice> offers, long quantity, long price, DateTime? arrives,
        DateTime today) => arrives is { } before
        ? offers.Where(o => !o.Offer.Substandard && (o.Offer.Available is not { } n || n >= quantity))
            .Where(o => o.Offer.Price <= price - Threshold)
            .Where(o => o.Offer.Arrives(today) is { } date && date <= before)
            .OrderBy(o => o.Offer.Price).ThenBy(o => o.Offer.Arrives(today)).FirstOrDefault()
        : null;

    /// <summary>
    /// Ordered by Saving times Quantity, largest first; e.g. 60000 on 2 pieces (120000) comes
    /// before 100000 on 1.
    /// </summary>
    public async Task<List<ReorderSuggestion>> SuggestionsAsync() =>
        (await LoadAsync()).Suggestions.OrderByDescending(s => s.Saving * s.Quantity).ToList();

    /// <summary>
    /// Reverses DismissAsync: it clears the Done mark and re-adds the suggestion unless the line
    /// already has one.
    /// </summary>
    private async Task RestoreAsync(ReorderSuggestion suggestion)
    {
        await UpdateAsync(state =>
        {
            state.Done.Remove(suggestion.LineId);
            if (state.Suggestions.All(s => s.LineId != suggestion.LineId)) state.Suggestions.Add(suggestion);
            return state;
        });
    }

    /// <summary>«Не надо» — с меткой <b>Done</b>, иначе она появится снова на следующем опросе.</summary>
    public async Task DismissAsync(ReorderSuggestion suggestion) => await UpdateAsync(state =>
    {
        // Removes every suggestion for the line and records the line once in Done, which keeps it
        // out of later checks while it is still awaited.
        state.Suggestions.RemoveAll(s => s.LineId == suggestion.LineId);
        if (!state.Done.Contains(suggestion.LineId)) state.Done.Add(suggestion.LineId);
        return state;
    });

    public async Task<ReorderDone> ReorderAsync(ReorderSuggestion suggestion, CancellationToken cancel = default)
    {
        // Reception rights are demanded before any database or supplier work.
        session.DemandReception("заказывать у поставщика");
        await using var db = await dbFactory.CreateDbContextAsync();
        var product = await db.Products.AsNoTracking().Include(p => p.Unit)
            .FirstOrDefaultAsync(p => p.Id == suggestion.ProductId, cancel)
            ?? throw new ServiceException("Товар не найден.");
        // The old receipt may be gone; payment then falls back to Cashless.
        var old = await db.Receipts.AsNoTracking().FirstOrDefaultAsync(r => r.Id == suggestion.ReceiptId, cancel);
        // The offer is rebuilt from the data saved in the suggestion rather than by asking the
        // supplier again.
        var offer = new OfferChoice(suggestion.Article, suggestion.Brand,
            new SupplierOffer(suggestion.StockId, suggestion.Price, null, null, suggestion.Arrives, suggestion.Multiplicity, suggestion.Place, false));
        // The quantity is adjusted to the offer's multiplicity by SupplierOrderingService.Rounded.
        var quantity = SupplierOrderingService.Rounded(suggestion.Quantity, suggestion.Multiplicity);

        // The suggestion leaves the list and the line is marked done before the order is sent; the
        // catch below puts it back on failure.
        await DismissAsync(suggestion);
        PurchaseResult result;
        try
        {
            result = await ordering.OrderAsync(suggestion.ToSupplierId, [new PurchaseLine(product, offer, quantity)],
                old?.PlannedPayment ?? SupplierPaymentMethod.Cashless, cancel);
        }
        catch (ServiceException ex) when (ex is not SupplierOrderUnsureException)
        {
            await RestoreAsync(suggestion);
            throw;
        }
        // Only after a successful order is it worked out how the old order can be cancelled.
        var (cancelled, manual) = await CancelWayAsync(suggestion);
        return new ReorderDone(result, cancelled, manual);
    }

    /// <summary>
    /// Может ли прежний поставщик отменить заказ через API; если нет — подсказка, где отменить его вручную.
    /// </summary>
    private async Task<(bool Cancelled, string? Manual)> CancelWayAsync(ReorderSuggestion suggestion)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // If the previous supplier's row is missing, kind is the enum default.
        var kind = await db.Suppliers.Where(x => x.Id == suggestion.FromSupplierId).Select(x => x.ApiKind).FirstOrDefaultAsync();
        // This only checks whether the matching client supports cancellation; the cancelling
        // itself happens in CancelOldAsync.
        if (clients.FirstOrDefault(c => c.Kind == kind) is ISupplierOrderCancel)
            return (true, null);
        var cabinet = Cabinet(kind);
        var where = cabinet != null ? $"в личном кабинете ({cabinet})" : "на сайте поставщика";
        // TrimEnd removes the trailing space left when Brand is empty.
        return (false, $"Отмените у «{suggestion.FromSupplierName}» заказ № {suggestion.FromOrder}, позицию {suggestion.Article} {suggestion.Brand}".TrimEnd()
            + $" — {where}. Пока не отменили, запчасть придёт от обоих поставщиков.");
    }

    /// <summary>Адрес личного кабинета поставщика, где можно отменить заказ вручную; <c>null</c>, если он
    /// неизвестен.</summary>
    public static string? Cabinet(SupplierApiKind kind) => kind switch
    {
        SupplierApiKind.Rossko => "https://rossko.ru",
        SupplierApiKind.AutoEuro => "https://shop.autoeuro.ru",
        SupplierApiKind.Armtek => "https://etp.armtek.ru",
        SupplierApiKind.Autotrade => "https://sklad.autotrade.su",
        SupplierApiKind.ForumAuto => "https://forum-auto.ru",
        SupplierApiKind.ShateM => "https://shate-m.ru",
        SupplierApiKind.Autopiter => "https://autopiter.ru",
        SupplierApiKind.Ixora => "https://b2b.ixora-auto.ru",
        SupplierApiKind.FourTochki => "https://b2b.4tochki.ru",
        _ => AbcpSite.Of(kind)?.Cabinet,
    };

    /// <summary>
    /// Отменяет позицию прежнего заказа через API поставщика и помечает строку прихода отменённой.
    /// Возвращает ответ поставщика.
    /// </summary>
    public async Task<string> CancelOldAsync(ReorderSuggestion suggestion, CancellationToken cancel = default)
    {
        session.DemandReception("заказывать у поставщика");
        var (supplier, apiSettings) = await api.SettingsOfAsync(suggestion.FromSupplierId);
        // Fails at once if no client for this API kind implements ISupplierOrderCancel.
        var canceller = clients.FirstOrDefault(c => c.Kind == apiSettings.Kind) as ISupplierOrderCancel
            ?? throw new ServiceException($"«{supplier.Name}» не отменяет заказы через API — отмените в личном кабинете.");
        var options = SupplierOrderOptions.Parse(supplier.ApiOrderOptions);
        var log = api.LogFor(supplier.Name, apiSettings);
        string? said = null;
        ServiceException? failure = null;
        // Each candidate number from FromOrder is tried until one cancels. Each failure is logged
        // and remembered, and the last one becomes the error; with no candidates the error says
        // the number is unknown.
        foreach (var number in SupplierApiService.Numbers(suggestion.FromOrder))
        {
            try
            {
                said = await canceller.CancelPositionAsync(apiSettings, options, number,
                    SupplierParsing.PlainArticle(suggestion.Article), suggestion.Brand, log, cancel);
                break;
            }
            catch (ServiceException ex)
            {
                log.Add("Ошибка", ex.Message);
                failure = ex;
            }
        }
        // The exchange log is saved whatever the outcome, and its path is put into the error
        // message.
        var logFile = log.Save(paths.LogsDir);
        if (said == null) throw new ServiceException($"{failure?.Message ?? "Номер заказа не известен."}\n\nЖурнал обмена: {logFile}");
        await using var db = await dbFactory.CreateDbContextAsync();
        // This query is tracked, so SaveChangesAsync writes the flags; a line that no longer
        // exists is skipped.
        var stale = await db.ReceiptLines.FirstOrDefaultAsync(l => l.Id == suggestion.LineId, cancel);
        if (stale != null)
        {
            stale.IsCancelled = true;
            // Письменная отмена — «запросить», не подтверждение; текст нельзя молча выдавать за выполнено.
            stale.SupplierStatus = canceller.AsksToCancel ? "Запрошена отмена при перезаказе" : "Отменено при перезаказе";
            await db.SaveChangesAsync(cancel);
        }
        return said;
    }
}
