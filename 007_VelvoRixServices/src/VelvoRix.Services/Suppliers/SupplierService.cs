/*
 * Orders parts from suppliers through the ordering client whose Kind matches the supplier's API
 * settings, which AccessAsync picks for every exchange. The offer search maps each product to this
 * supplier's own catalog number, falling back to the product's own. It asks the client once per
 * distinct article and brand, keeps only exact matches and proposes the fastest offer. OrderAsync
 * saves a draft receipt marked as sending before calling checkout, so the outcome can always be
 * recorded: a failed send deletes the draft, while a lost answer or a cancellation marks it
 * unsure. When the supplier replies, the receipt is rewritten to what it took, unanswered lines
 * move to a separate unsure receipt, and a cashless receipt is then posted through ReceiptService.
 * The exchange log is saved under the logs folder and its path is returned or added to the error
 * text.
 */
namespace VelvoRix.Services.Suppliers;

using VelvoRix.Services.Stock;

using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Заказ автодеталей у поставщика прямо из программы: варианты поставщика, чекаут, приходы.
/// Позиции ищутся по номеру каталога ЭТОГО поставщика (<see cref="SupplierProductLink"/>):
/// у одной детали у каждого поставщика свой номер.
/// </summary>
public sealed class SupplierOrderingService(
    IDbContextFactory<AppDbContext> dbFactory,
    SupplierApiService api,
    IEnumerable<ISupplierOrderingClient> clients,
    ReceiptService receipts,
    AppPaths paths,
    IClock clock,
    UserSession session)
{
    /// <summary>Заказ «отправляется»: записан в приход, но ответ поставщика ещё не пришёл.</summary>
    internal const string SendingStatus = "заказ отправляется";

    /// <summary>Ответ поставщика не пришёл: заказ <b>мог принять</b> — класть заново нельзя,
    /// до выяснения по кабинету поставщика.</summary>
    internal const string UnsureStatus = "неизвестно, принят ли заказ";

    /// <summary>
    /// Ordering is possible only for kinds that have a registered client; for any other kind Needs
    /// falls back to SupplierOrderingNeeds.Rossko instead of failing.
    /// </summary>
    public bool CanOrder(SupplierApiKind kind) => clients.Any(c => c.Kind == kind);
    public SupplierOrderingNeeds Needs(SupplierApiKind kind)
        => clients.FirstOrDefault(c => c.Kind == kind)?.Needs ?? SupplierOrderingNeeds.Rossko;

    /// <summary>Поставщики, с которыми умеем заказывать.</summary>
    public async Task<List<Supplier>> SuppliersAsync()
        => (await api.WithApiAsync()).Where(s => CanOrder(s.ApiKind)).ToList();

    // Способ доставки/оплаты, адреса, юрлица по умолчанию для заказов у этого поставщика
    // (<see cref="SupplierOrderOptions"/>): не угадывается, без него в чекауте не заказать.

    public async Task<SupplierOrderOptions> OptionsAsync(int supplierId)
    {
        // Each call opens its own short-lived context, and the supplier is read without tracking
        // because nothing is written back. A missing id becomes a ServiceException rather than a
        // null result.
        await using var db = await dbFactory.CreateDbContextAsync();
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId)
                       ?? throw new ServiceException("Поставщик не найден.");
        return SupplierOrderOptions.Parse(supplier.ApiOrderOptions);
    }

    public async Task SaveOptionsAsync(int supplierId, SupplierOrderOptions options)
    {
        // Writing the options requires reception rights, so a user who can only view is stopped
        // here. The entity is loaded tracked with FindAsync so that setting the JSON column and
        // calling SaveChangesAsync persists it.
        session.DemandReception("заказывать у поставщика"); // сохраняет выбор → не Просмотр
        await using var db = await dbFactory.CreateDbContextAsync();
        var supplier = await db.Suppliers.FindAsync(supplierId)
                       ?? throw new ServiceException("Поставщик не найден.");
        supplier.ApiOrderOptions = options.ToJson();
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Способы получения и оплаты, адреса и юрлица поставщика — из его кабинета.
    /// </summary>
    public async Task<(SupplierCheckoutLists Lists, string LogPath)> ListsAsync(
        int supplierId, CancellationToken cancel = default)
    {
        // The supplier, its API settings and the matching client are resolved first, and this
        // throws if the supplier's kind cannot order. The log is created from the same settings.
        var (supplier, settings, client) = await AccessAsync(supplierId);
        var log = api.LogFor(supplier.Name, settings);
        try
        {
            var lists = await client.ListsAsync(settings, log, cancel);
            log.Add("Итог", $"Доставка: {lists.Deliveries.Count}, адресов: {lists.Addresses.Count}, " +
                            $"оплата: {lists.Payments.Count}, юрлиц: {lists.Requisites.Count}");
            return (lists, log.Save(paths.LogsDir));
        }
        catch (ServiceException e)
        {
            log.Add("Ошибка", e.Message);
            // The error is rethrown as a new ServiceException that carries the original message
            // plus the saved log path, so the user can open the exchange log. Only
            // ServiceException is wrapped this way; other exceptions pass through without a saved
            // log.
            throw new ServiceException(e.Message + "\n\nЖурнал обмена: " + log.Save(paths.LogsDir));
        }
    }

    // ----- варианты поставщика по позициям заказа -----

    /// <summary>
    /// Что у этого поставщика есть по позициям заказа: каждая ищется по своему номеру
    /// каталога этого поставщика (<see cref="SupplierProductLink"/>; нет — берётся общий).
    /// </summary>
    public Task<(List<OfferRow> Rows, string LogPath)> OffersAsync(
        int supplierId, IReadOnlyList<OrderWish> wishes, IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        // Both permission checks happen only on this public entry; AskOffersAsync itself checks
        // nothing, so the internal callers that use it directly must handle access themselves.
        session.Demand("заказывать у поставщика");
        session.DemandReception("заказывать у поставщика"); // не Просмотр
        return AskOffersAsync(supplierId, wishes, progress, cancel);
    }

    /// <summary>
    /// Общая часть поиска: и по позициям заказа (<see cref="OffersAsync"/>), и поиск прямо
    /// на экране «Заказ».
    /// </summary>
    internal async Task<(List<OfferRow> Rows, string LogPath)> AskOffersAsync(
        int supplierId, IReadOnlyList<OrderWish> wishes, IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        var (supplier, settings, client) = await AccessAsync(supplierId);
        // Options are parsed here because the client's search also receives them, not only its
        // checkout.
        var options = SupplierOrderOptions.Parse(supplier.ApiOrderOptions);
        await using var db = await dbFactory.CreateDbContextAsync();
        // The supplier links for all requested products are loaded in one query and then matched
        // per product in memory, so the loop does not query the database again.
        var productIds = wishes.Select(w => w.Product.Id).ToList();
        var links = await db.SupplierProductLinks.AsNoTracking()
            .Where(l => l.SupplierId == supplierId && productIds.Contains(l.ProductId)).ToListAsync();
        var log = api.LogFor(supplier.Name, settings);
        var rows = new List<OfferRow>();
        try
        {
            // Один и тот же номер в разных позициях спрашиваем один раз.
            var asked = new Dictionary<string, List<SupplierPart>>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < wishes.Count; i++)
            {
                var wish = wishes[i];
                var product = wish.Product;
                progress?.Report($"Спрашиваю у «{supplier.Name}»: {product.Article} " +
                                 $"({i + 1} из {wishes.Count})…");
                var link = links.FirstOrDefault(l => l.ProductId == product.Id);
                // The supplier-specific link wins for both article and brand keys. Without a link,
                // the product's own normalized keys are used.
                var article = link?.ArticleKey ?? product.ArticleKey;
                var brand = link?.BrandKey ?? product.BrandKey;
                // The raw article as the user typed it is sent when it exists and no link
                // overrides the key. Otherwise the normalized key is sent. Example: product
                // "OC-90" with no link sends "OC-90"; the same product linked to key "OC90ALT"
                // sends "OC90ALT".
                var asklArticle = string.IsNullOrWhiteSpace(product.Article) || article != product.ArticleKey ? article : product.Article;
                // The cache key joins the asked article with the product's display brand, and the
                // dictionary ignores case. Two wishes for "oc-90" and "OC-90" of the same brand
                // therefore reuse one SearchAsync result.
                var asklKey = asklArticle + "|" + product.Brand;
                if (!asked.TryGetValue(asklKey, out var parts))
                {
                    asked[asklKey] = parts = await client.SearchAsync(settings, options,
                        asklArticle, product.Brand, log, cancel);
                }
                // ровно наш номер, а не его аналоги.
                // Только наш бренд, если он задан.
                var choices = parts
                    .Where(p => SearchNormalizer.Key(SupplierParsing.PlainArticle(p.Article)) == article
                                && (brand.Length == 0 || SearchNormalizer.Key(p.Brand) == brand))
                    .SelectMany(p => p.Offers.Select(o => new OfferChoice(p.Article, p.Brand, o)))
                    .ToList();
                // Fastest receives the wish quantity and the current clock time, so the suggestion
                // prefers offers whose stock covers that quantity.
                rows.Add(new OfferRow(product, wish.Quantity, choices,
                    Fastest(choices, wish.Quantity, clock.Now)));
            }
        }
        catch (ServiceException e)
        {
            log.Add("Ошибка", e.Message);
            throw new ServiceException(e.Message + "\n\nЖурнал обмена: " + log.Save(paths.LogsDir));
        }
        // The summary counts rows that received a suggested offer, and the log is saved even when
        // every row came back empty.
        log.Add("Итог", $"Позиций: {rows.Count}, есть у поставщика: {rows.Count(r => r.Chosen is not null)}");
        return (rows, log.Save(paths.LogsDir));
    }

    /// <summary>
    /// Подсказка «заказать быстрее всех»: из вариантов без некондиции берутся те, что покрывают
    /// нужное количество (или чей остаток не указан); таких нет — все. Из них — с самой ранней
    /// поставкой, при равной — самый дешёвый.
    /// </summary>
    public static OfferChoice? Fastest(
        IReadOnlyList<OfferChoice> choices, long quantity, DateTime today)
    {
        // Substandard offers are dropped first. If every offer is substandard, ours is empty and
        // the result is null.
        var ours = choices.Where(c => !c.Offer.Substandard).ToList(); // некондицию не предлагаем
        // An offer whose Available is null counts as covering the quantity. Example for quantity
        // 4: A has 2 arriving tomorrow, B has null arriving in 3 days at 90, and C has 10 arriving
        // in 3 days at 80. A is dropped, and C wins on price over B because both arrive on the
        // same day.
        var hit = ours.Where(c => c.Offer.Available is not { } a || a >= quantity).ToList();
        // Offers with no arrival date sort after all dated ones through DateTime.MaxValue, and
        // price only breaks ties within the same arrival date.
        return (hit.Count > 0 ? hit : ours)
            .OrderBy(c => c.Offer.Arrives(today) ?? DateTime.MaxValue)
            .ThenBy(c => c.Offer.Price)
            .FirstOrDefault();
    }

    /// <summary>Сколько заказать: кратно упаковке.</summary>
    public static long Rounded(long quantity, long multiplicity)
        => multiplicity > 0 && quantity > 0 ? (quantity + multiplicity - 1) / multiplicity * multiplicity : quantity;

    /// <summary>
    /// Отправляет заказ поставщику и заводит по нему приход: сначала черновик прихода
    /// «заказ отправляется», затем чекаут. Способ получения, оплаты, адрес и юрлицо берутся
    /// из настроек поставщика для заказа. Отправка не удалась — черновик удаляется;
    /// ответ не пришёл — приход помечается «неизвестно, принят ли заказ».
    /// Безналичный приход сразу проводится.
    /// </summary>
    public async Task<PurchaseResult> OrderAsync(
        int supplierId, IReadOnlyList<PurchaseLine> lines,
        SupplierPaymentMethod payment,
        CancellationToken cancel = default)
    {
        // Validation runs before any database write or supplier call, so rejected input leaves
        // nothing behind.
        session.Demand("заказывать у поставщика");
        session.DemandReception("заказывать у поставщика"); // не Просмотр
        if (lines.Count == 0)
            throw new ServiceException("Отметьте позиции, которые заказать.");
        if (lines.Any(l => l.Quantity <= 0))
            throw new ServiceException("Количество в каждой позиции должно быть больше нуля.");
        var (supplier, settings, client) = await AccessAsync(supplierId);
        var options = SupplierOrderOptions.Parse(supplier.ApiOrderOptions);
        // Missing reports, against this client's needs, which default that the payment method
        // requires is not set, such as delivery, address or requisites. The order is refused with
        // a path to the settings screen instead of guessing a value.
        var missing = options.Missing(payment, client.Needs);
        if (missing is not null)
            throw new ServiceException(
                $"Для заказа у «{supplier.Name}» не выбрано: {missing}. " +
                $"Справочники → Поставщики → «{supplier.Name}» → «Доставка и оплата для заказа…».");
        var log = api.LogFor(supplier.Name, settings);
        // Each purchase line is paired with the wire line sent to the supplier. Refused and Taken
        // entries in the reply are later matched back to these wire lines through Is.
        var sent = lines.Select(l => (Purchase: l,
            Wire: new SupplierCheckoutLine(l.Choice.Article, l.Choice.Brand,
                l.Choice.Offer.StockId, l.Quantity))).ToList();
        // One "today" value is used for the receipt date, the comments and every Arrives
        // calculation, so they agree even across midnight.
        var today = clock.Now.Date;
        await using var db = await dbFactory.CreateDbContextAsync();
        // Сначала черновик прихода «заказ отправляется»: отправка не удалась — он удаляется,
        // ответ не пришёл — помечается «неизвестно, принят ли заказ».
        var receipt = db.Receipts.Add(new Receipt
        {
            Date = today,
            SupplierId = supplierId,
            Source = ReceiptSource.Api,
            Comment = $"Заказ от {today:dd.MM.yyyy} отправляется поставщику",
            Delivery = ReceiptDelivery.Sending,
            OrderedAt = clock.Now,
            ExpectedDate = lines.Max(l => l.Choice.Offer.Arrives(today)),
            PlannedPayment = payment,
            Lines = sent.Select(s => new ReceiptLine
            {
                ProductId = s.Purchase.Product.Id,
                Quantity = s.Purchase.Quantity,
                Price = s.Purchase.Choice.Offer.Price,
                SupplierArticle = SupplierParsing.PlainArticle(s.Purchase.Choice.Article),
                SupplierBrand = s.Purchase.Choice.Brand,
                SupplierStatus = SendingStatus,
                ExpectedDate = s.Purchase.Choice.Offer.Arrives(today),
            }).ToList(),
        }).Entity;
        // The draft is saved before checkout so that a record of the attempt exists in the
        // database even if the checkout call never returns.
        await db.SaveChangesAsync(cancel);
        // Draft receipt lines are paired with sent lines by position. Lines was built from sent in
        // the same order, so the n-th receipt line belongs to the n-th sent line.
        var drafted = receipt.Lines.Zip(sent).ToList();
        SupplierCheckoutResult checkout;
        try
        {
            // SupplierNoAnswerException is caught before the general ServiceException handler. A
            // lost answer therefore keeps the draft as unsure instead of deleting it as a plain
            // refusal.
            checkout = await client.CheckoutAsync(settings, options, payment,
                sent.Select(s => s.Wire).ToList(), log, cancel);
        }
        catch (SupplierNoAnswerException e)
        {
            // Ответ не пришёл — заказ мог быть уже принят.
            log.Add("Ответ не пришёл — неизвестно, принят ли заказ", e.Message);
            await MarkUnsureAsync(db, receipt, receipt.Lines);
            throw new SupplierOrderUnsureException(
                $"Неизвестно, принят ли заказ: ответ «{supplier.Name}» не пришёл.\n{e.Message}\n\n" +
                $"Не отправляйте заказ ещё раз. Позиции записаны в приход № {receipt.Id} " +
                $"«неизвестно, принят ли заказ» — «Что заказать» их больше не предлагает. " +
                $"Программа сама найдёт заказ у поставщика, когда он ответит. " +
                $"Посмотреть самому: заказ есть в кабинете — «Склад» → «Приходы» → «Загрузить у поставщика…» " +
                $"(номер встанет в этот приход); заказа нет — удалите этот приход." +
                $"{(SaveLog(log) is { } p ? "\n\nЖурнал обмена: " + p : "")}");
        }
        catch (ServiceException e)
        {
            // Заказ не принят — приход лишний.
            log.Add("Ошибка", e.Message);
            // A ServiceException from checkout means the order was not taken, so the draft is
            // removed, and any failure to remove it is swallowed so the real error reaches the
            // user.
            await DropAsync(db, receipt);
            throw new ServiceException("Заказ не отправлен. " + e.Message +
                                       (SaveLog(log) is { } p ? "\n\nЖурнал обмена: " + p : ""));
        }
        catch (OperationCanceledException)
        {
            // Cancellation during checkout may come after the request already reached the
            // supplier, so the draft is kept and marked unsure instead of deleted before the
            // cancellation is rethrown.
            await MarkUnsureAsync(db, receipt, receipt.Lines);
            throw;
        }
        log.Add("Итог", "Заказ № " + string.Join(", ", checkout.Numbers));
        var logPath = SaveLog(log) ?? "";
        // A line counts as unanswered only when the supplier listed it as refused with exactly
        // this message text. Any other refusal message means a real refusal.
        var unsure = drafted.Where(d => checkout.Refused?.Any(r => r.Is(d.Second.Wire)
                                                                   && r.Message == "ответ поставщика не пришёл, неизвестно, принята ли — проверьте его кабинет, прежде чем заказывать снова") == true)
            .Select(d => d.First).ToList();
        // Отказанное убираем из прихода; принятое — по количеству и цене из ответа поставщика,
        // если он их дал, иначе — по заказанному.
        var ordered = new List<(PurchaseLine Purchase, long Quantity, long Price)>();
        // Unanswered lines are skipped here and handled below. Refused lines are deleted. Accepted
        // lines take the supplier's quantity and price when these are above zero. Example: 4
        // ordered at 250 with Taken quantity 2 and no price gives a line of 2 at 250.
        foreach (var (line, (purchase, wire)) in drafted)
            if (!unsure.Contains(line))
                if (checkout.Refused?.Any(r => r.Is(wire)) == true)
                    db.ReceiptLines.Remove(line);
                else
                {
                    var took = checkout.Taken?.FirstOrDefault(t => t.Is(wire));
                    line.Quantity = took?.Quantity is > 0 ? took.Quantity!.Value : purchase.Quantity;
                    line.Price = took?.Price is > 0 ? took.Price!.Value : purchase.Choice.Offer.Price;
                    line.SupplierStatus = null; // отправка подтверждена
                    ordered.Add((purchase, line.Quantity, line.Price));
                }
        var numbers = string.Join(", ", checkout.Numbers);
        // Позиции без ответа переезжают в отдельный приход «неизвестно, принят ли заказ».
        if (unsure.Count > 0)
        {
            // Unanswered lines are copied into a new receipt and deleted from the draft, so the
            // accepted receipt holds only confirmed lines. MarkUnsureAsync runs with save false so
            // the new receipt is saved together with the rest.
            var doubtful = db.Receipts.Add(new Receipt
            {
                Date = today,
                SupplierId = supplierId,
                Source = ReceiptSource.Api,
                OrderedAt = receipt.OrderedAt,
                PlannedPayment = payment,
                ExpectedDate = receipt.ExpectedDate,
                Comment = $"Заказ от {today:dd.MM.yyyy}: ответ на эти позиции не пришёл",
            }).Entity;
            foreach (var line in unsure)
            {
                doubtful.Lines.Add(new ReceiptLine
                {
                    ProductId = line.ProductId,
                    Quantity = line.Quantity,
                    Price = line.Price,
                    SupplierArticle = line.SupplierArticle,
                    SupplierBrand = line.SupplierBrand,
                    ExpectedDate = line.ExpectedDate,
                });
                db.ReceiptLines.Remove(line);
            }
            await MarkUnsureAsync(db, doubtful, doubtful.Lines, save: false);
        }
        // With nothing accepted, the draft is removed when it has no lines or every line is
        // unanswered or already deleted. The unsure receipt is still saved by the quiet save
        // below.
        if (ordered.Count == 0)
        {
            // ничего не принято — пустой черновик не нужен
            if (receipt.Lines.All(l => unsure.Contains(l) || db.Entry(l).State == EntityState.Deleted) || receipt.Lines.Count == 0)
                db.Receipts.Remove(receipt);
            await SaveQuietlyAsync(db);
            if (unsure.Count > 0)
                throw new SupplierOrderUnsureException(
                    $"Неизвестно, принят ли заказ «{supplier.Name}»: ответ на позиции не пришёл. " +
                    "Не отправляйте его ещё раз — позиции в приходе «неизвестно, принят ли заказ», " +
                    "программа сама найдёт заказ у поставщика." +
                    "\n\nЖурнал обмена: " + logPath);
            // A reply that accepted nothing raises a ServiceException that includes the supplier's
            // message if it sent one, while unanswered lines raise the unsure exception above
            // instead.
            throw new ServiceException($"Заказ № {numbers} у «{supplier.Name}»: " +
                                       $"{checkout.Message ?? "ни одна позиция не принята"}. " +
                                       $"Приход не создан — проверьте заказ в кабинете поставщика." +
                                       $"\n\nЖурнал обмена: {logPath}");
        }
        // The supplier's order numbers become both the external order id and the document number.
        // Several numbers are joined with commas.
        receipt.ExternalOrderId = numbers;
        receipt.SupplierDocNumber = numbers;
        receipt.Comment = $"Заказ № {numbers} от {today:dd.MM.yyyy} — оформлен из программы, " +
                          (payment == SupplierPaymentMethod.Cashless ? "безнал" : "наличными при доставке") +
                          (checkout.Message is { } msg ? $". {supplier.Name}: {msg}" : "");
        receipt.Delivery = ReceiptDelivery.Awaiting;
        // The expected date is recomputed over accepted lines only. Nullable Max skips lines with
        // no arrival date and gives null when none has one.
        receipt.ExpectedDate = ordered.Max(o => o.Purchase.Choice.Offer.Arrives(today));
        // Each accepted line is passed to RememberAsync with its final quantity and price on this
        // same context, before the single save below.
        foreach (var (purchase, quantity, price) in ordered)
            await SupplierApiService.RememberAsync(db, supplierId,
                new SupplierOrderLine(
                    SupplierParsing.PlainArticle(purchase.Choice.Article), purchase.Choice.Brand,
                    purchase.Product.Name, quantity, price, null),
                purchase.Product.Id);
        try
        {
            // This save takes no cancellation token because the supplier has already accepted. A
            // failure here is reported as unsure so the user does not order the same parts again.
            await db.SaveChangesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Заказ принят поставщиком, а записать его не вышло — скажем об этом так, чтобы не отправили снова.
            throw new SupplierOrderUnsureException(
                $"Заказ № {numbers} в «{supplier.Name}» принят, но приход в программе не сохранился: {e.Message}\n\n" +
                "Не отправляйте заказ ещё раз. Загрузите его: «Склад» → «Приходы» → «Загрузить у поставщика…»." +
                (logPath.Length > 0 ? "\n\nЖурнал обмена: " + logPath : ""));
        }
        // A note about the unanswered lines is appended to the supplier's message, and OfType
        // drops a null message so no stray separator appears.
        if (unsure.Count > 0)
            checkout = checkout with
            {
                Message = string.Join(" ", new[]
                {
                    checkout.Message,
                    $"Ответ на {unsure.Count} поз. не пришёл — они в приходе «неизвестно, принят ли заказ».",
                }.OfType<string>()),
            };
        // безналичный приход проводится сразу
        var posted = false;
        // Warnings carry the supplier's name plus its message. A posting failure below is appended
        // rather than thrown, because the order itself has already succeeded.
        var warning = checkout.Message is { } w ? supplier.Name + ": " + w : null;
        if (payment == SupplierPaymentMethod.Cashless)
            try
            {
                // Only cashless receipts are posted right away. When posting fails, posted stays
                // false and the receipt remains unposted for manual posting.
                await receipts.PostAsync(receipt.Id, SupplierPaymentData.Cashless);
                posted = true;
            }
            catch (ServiceException e)
            {
                warning = string.Join("\n", new[]
                {
                    warning, $"Приход № {receipt.Id} не провёлся: {e.Message} Проведите его вручную.",
                }.OfType<string>());
            }
        return new PurchaseResult(checkout.Numbers, receipt, posted, warning, logPath);
    }

    /// <summary>Ответ поставщика не пришёл: приход и его строки помечаются
    /// «неизвестно, принят ли заказ» — «Что заказать» их больше не предлагает.</summary>
    private static async Task MarkUnsureAsync(
        AppDbContext db, Receipt receipt, IEnumerable<ReceiptLine> lines, bool save = true)
    {
        // The receipt comment embeds the time it was ordered with minutes, and every given line
        // gets UnsureStatus so that "What to order" stops proposing those items.
        receipt.Delivery = ReceiptDelivery.Unsure;
        receipt.Comment = $"Неизвестно, принят ли заказ от {receipt.OrderedAt:dd.MM.yyyy HH:mm}: " +
                          $"ответ поставщика не пришёл. Программа ищет его " +
                          $"в заказах поставщика сама; заказ есть в кабинете — «Загрузить у поставщика…», " +
                          $"нет — удалите этот приход";
        foreach (var line in lines)
            line.SupplierStatus = UnsureStatus;
        // The save is skipped when the caller has more changes to save in the same call, as the
        // split-off unsure receipt does.
        if (save)
            await SaveQuietlyAsync(db);
    }

    private static async Task DropAsync(AppDbContext db, Receipt receipt)
    {
        // The receipt is removed through the same context that added it, and the save failure, if
        // any, is swallowed by SaveQuietlyAsync.
        db.Receipts.Remove(receipt);
        await SaveQuietlyAsync(db);
    }

    private static async Task SaveQuietlyAsync(AppDbContext db)
    {
        try
        {
            // Any save error except cancellation is swallowed here, because the caller is already
            // reporting the more important error or outcome.
            await db.SaveChangesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // черновик — мусор, не повод маскировать основную ошибку отправки
        }
    }

    private string? SaveLog(SupplierApiLog log)
    {
        try
        {
            // The log is diagnostic only. IO and access errors return null so that callers drop
            // the log path from their message instead of failing the order, while other exceptions
            // still propagate.
            return log.Save(paths.LogsDir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null; // журнал — диагностика, отказ заказу не в нём
        }
    }

    private async Task<(Supplier Supplier, SupplierApiSettings Settings, ISupplierOrderingClient Client)>
        AccessAsync(int supplierId)
    {
        var (supplier, settings) = await api.SettingsOfAsync(supplierId);
        // The client is chosen by the kind stored in the supplier's settings. A supplier whose
        // kind has no client gets an error that it can only import orders.
        var client = clients.FirstOrDefault(c => c.Kind == settings.Kind)
                     ?? throw new ServiceException($"У «{supplier.Name}» программа пока умеет только загружать заказы — " +
                                                   "заказывать можно у Росско, АвтоЕвро, Армтека и Автотрейда.");
        return (supplier, settings, client);
    }
}
