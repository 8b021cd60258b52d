using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Photos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services;

/// <summary>
/// What to clear — every group of data the user is shown. <see cref="WithDependencies"/> adds the groups that cannot
/// stay without the chosen ones, no matter what the screen sent.
/// </summary>
public sealed record CleanupChoice(
    bool Orders, bool Money, bool Stock, bool Products, bool Clients, bool Calls, bool Shifts, bool AuditLog, bool References)
{
    /// <summary>The preset the screen ticks on entry: orders, money, stock, calls and the log; products, clients, shifts and references stay.</summary>
    public static readonly CleanupChoice Default = new(true, true, true, false, false, true, false, true, false);

    /// <summary>Is there anything to erase at all.</summary>
    public bool Any => Orders || Money || Stock || Products || Clients || Calls || Shifts || AuditLog || References;

    /// <summary>
    /// The picture the report shows: ticking a group ticks everything that cannot stay without it.
    /// </summary>
    public CleanupChoice WithDependencies()
    {
        // References forces products, clients, money and shifts. Products or clients force orders,
        // and products force stock. E.g. References alone clears every group except Calls and
        // AuditLog.
        var forProducts = Products || References;
        var forClients = Clients || References;
        return new CleanupChoice(
            Orders: Orders || forProducts || forClients,
            Money: Money || References,
            Stock: Stock || forProducts,
            Products: forProducts,
            Clients: forClients,
            Calls: Calls,
            Shifts: Shifts || References,
            AuditLog: AuditLog,
            References: References);
    }
}

/// <summary>
/// Removes the base's data before going live. Everything executes inside one transaction, in the order the references
/// demand; key counters are renumbered afterwards. The signed-in employee's own record stays in any case.
/// </summary>
public sealed class BaseCleaner(
    IDbContextFactory<AppDbContext> dbFactory,
    BackupService backups,
    BaseStateService state,
    AppPaths paths,
    UserSession session,
    AuditService audit,
    DefaultDataSeeder seeder,
    LicenseService license,
    ILogger<BaseCleaner> logger,
    GrantService grants)
{
    /// <summary>The word, only in capitals, the screen asks before erasing.</summary>
    public const string ConfirmWord = "ОЧИСТИТЬ";

    /// <summary>The settings that mark the ready-made references as already added.</summary>
    private static readonly string[] SeedKeys = ["Seed.UnitsVersion", "Seed.CashAccountsVersion", "Seed.ExpenseCategoriesVersion"];

    /// <summary>
    /// Erases the selected groups and returns a readable account of what was removed. The copy of the base as-is is
    /// created beforehand and surely exists: without it there is no erasing.
    /// </summary>
    public async Task<string> CleanAsync(CleanupChoice chosen, string word)
    {
        // All checks run before the copy and the transaction, so a refused call changes nothing.
        session.Demand("очищать базу");
        session.DemandReception("очищать базу");
        await grants.DemandAsync(Grant.Base, "очистить базу");
        if (!license.CleanupAllowed)
            throw new ServiceException("Очистка базы — только после пробного периода, пока не введён ключ, или сразу после ввода первого ключа.");
        // Dependencies are added before the Any check and before everything below, so the erasing
        // always uses the expanded choice.
        var choice = chosen.WithDependencies();
        if (!choice.Any)
            throw new ServiceException("Отметьте, что очистить.");
        // The word is trimmed and compared ignoring case in the current culture, so lowercase
        // input also passes.
        if (!string.Equals(word?.Trim(), ConfirmWord, StringComparison.CurrentCultureIgnoreCase))
            throw new ServiceException($"Чтобы очистить базу, введите слово {ConfirmWord}.");
        // This id decides which employee record survives when references are cleared.
        var me = session.EmployeeId ?? throw new ServiceException("Войдите в программу, чтобы очистить базу.");

        // The copy is made before the busy mark and the transaction. If it throws, nothing has
        // been touched.
        var copy = await backups.CreateAsync(BackupKind.BeforeCleanup);
        var removed = new List<(string What, int Rows)>();

        if (paths.IsServerBase)
            await state.BeginBusyAsync("очищает базу");
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            db.AllowedWhenReadOnly = true;
            await db.Database.OpenConnectionAsync();
            await using var transaction = await db.Database.BeginTransactionAsync();
            var clear = new Deleter(db);
            await ClearAsync(clear, choice, me, removed);
            // Counters are renumbered inside the same transaction, after all deletions, so a
            // rollback restores them too.
            await clear.RenumberAsync();
            if (choice.Orders)
                await clear.SettingsAsync("Documents.LastNumber"); // the document counter starts over.
            if (choice.References)
                await clear.SettingsAsync(SeedKeys); // the seeder adds the ready-made rows again.
            if (paths.IsServerBase)
            {
                // On a server base the stamp gets a fresh random value. SaveChangesAsync is needed
                // because Add only tracks the row.
                await clear.SettingsAsync("Base.Stamp");
                db.Settings.Add(new AppSetting { Key = "Base.Stamp", Value = Guid.NewGuid().ToString("N") });
                await db.SaveChangesAsync();
            }
            // Anything thrown before this point disposes the transaction uncommitted, which rolls
            // the deletions back. The copy stays either way.
            await transaction.CommitAsync();
        }
        finally
        {
            // The busy mark is lifted even when the erasing failed.
            if (paths.IsServerBase)
                await state.EndBusyAsync(true);
        }

        // After the transaction: the ready-made references return to the emptied tables.
        if (choice.References)
            await seeder.SeedAsync();
        // Photo files go only after the commit. A failure earlier leaves them on disk, matching
        // the rows that stayed.
        if (choice.Orders)
            OrderPhotoService.DeleteFolder(paths);
        await license.CleanupDoneAsync();

        // Only counted groups with rows appear. Deletions made without Erase are not listed.
        var details = string.Join(", ", removed.Where(r => r.Rows > 0).Select(r => $"{r.What}: {r.Rows}"));
        await audit.WriteAsync(AuditAction.Cleanup, details.Length > 0 ? details : "нечего было удалять", null, null);
        logger.LogWarning("The base cleared ({Details}), a copy before: {Copy}", details, copy.LocalPath);
        return (details.Length > 0 ? "Удалено — " + details + "." : "Удалять было нечего.")
            + "\n\nКопия базы до очистки — в «Резервных копиях» (" + Path.GetFileName(copy.LocalPath) + ").";
    }

    /// <summary>
    /// The order of deletions follows the references: the rows that refer to others go before the rows they refer to.
    /// </summary>
    private static async Task ClearAsync(Deleter clear, CleanupChoice choice, int me, List<(string What, int Rows)> removed)
    {
        // Erase records the row count for the report. Deletions outside it still happen, just
        // without a line in the report.
        async Task Erase(string what, Task<int> rows) => removed.Add((what, await rows));
        if (choice.Orders)
        {
            // The order's own rows: reservations, executors, works and parts.
            await clear.DeleteAsync<PartReservation>();
            await clear.DeleteAsync<WorkOrderExecutor>();
            await clear.DeleteAsync<WorkOrderWork>();
            await clear.DeleteAsync<WorkOrderPart>();
            // With Stock chosen, every movement goes later in the stock block, so here only those
            // of orders are removed.
            if (!choice.Stock) // with stock kept, only the orders' movements go
                await clear.DeleteAsync<StockMovement>($"{clear.Column<StockMovement>(nameof(StockMovement.DocumentType))} = 'WorkOrder'");
            // ChecksOf finds checks through their payments, so it must run before the payments are
            // deleted.
            await clear.DeleteAsync<FiscalCheck>(ChecksOf(clear, "IS NOT NULL"));
            await clear.DeleteAsync<CardOperation>($"{clear.Column<CardOperation>(nameof(CardOperation.WorkOrderId))} IS NOT NULL");
            await Erase("оплаты нарядов", clear.DeleteAsync<Payment>($"{clear.Column<Payment>(nameof(Payment.WorkOrderId))} IS NOT NULL"));
            await Erase("записи", clear.DeleteAsync<Appointment>());
            await Erase("хранение шин", clear.DeleteAsync<TireStorage>());
            await Erase("сообщения клиентам", clear.DeleteAsync<ClientMessage>());
            // Photo data refers to the photos, so it goes first.
            await clear.DeleteAsync<OrderPhotoData>();
            await Erase("снимки при приёмке", clear.DeleteAsync<OrderPhoto>());
            await clear.DeleteAsync<IssuedDocument>();
            await Erase("заказ-наряды", clear.DeleteAsync<WorkOrder>());
            await Erase("сводные документы автопарков", clear.DeleteAsync<FleetDocument>());
        }
        // Payments without an order go when either money or clients are cleared.
        if (choice.Money || choice.Clients)
        {
            await clear.DeleteAsync<FiscalCheck>(ChecksOf(clear, "IS NULL"));
            await clear.DeleteAsync<CardOperation>($"{clear.Column<CardOperation>(nameof(CardOperation.WorkOrderId))} IS NULL");
            await Erase("оплаты без наряда", clear.DeleteAsync<Payment>($"{clear.Column<Payment>(nameof(Payment.WorkOrderId))} IS NULL"));
        }
        if (choice.Money)
        {
            await clear.DeleteAsync<CashDifferenceReview>(); // references the shifts
            await Erase("операции по кассам", clear.DeleteAsync<CashOperation>());
            await Erase("смены кассы", clear.DeleteAsync<CashShift>());
        }
        if (choice.Stock)
        {
            // Orders may have removed these already. This covers Stock chosen without Orders.
            await clear.DeleteAsync<PartReservation>();
            // Cash operations paying for receipts or supplier returns refer to the erased documents.
            if (!choice.Money)
            {
                var receipt = clear.Column<CashOperation>(nameof(CashOperation.ReceiptId));
                var returned = clear.Column<CashOperation>(nameof(CashOperation.SupplierReturnId));
                await clear.DeleteAsync<CashOperation>($"{receipt} IS NOT NULL OR {returned} IS NOT NULL");
            }
            await clear.DeleteAsync<SupplierReturnLine>();
            await Erase("возвраты поставщикам", clear.DeleteAsync<SupplierReturn>());
            await clear.DeleteAsync<InventoryLine>();
            await Erase("инвентаризации", clear.DeleteAsync<Inventory>());
            await clear.DeleteAsync<WriteOffLine>();
            await Erase("списания", clear.DeleteAsync<WriteOff>());
            // Movements go before batches and receipt lines, since they can refer to them.
            await clear.DeleteAsync<StockMovement>();
            await clear.DeleteAsync<Batch>();
            await clear.DeleteAsync<ReceiptLine>();
            await Erase("приходы", clear.DeleteAsync<Receipt>());
        }
        if (choice.Products)
        {
            await clear.DeleteAsync<SupplierProductLink>();
            if (!choice.References) // the packages are cleaned below with their items, this covers the case without them
                await clear.DeleteAsync<WorkPackageItem>($"{clear.Column<WorkPackageItem>(nameof(WorkPackageItem.ProductId))} IS NOT NULL");
            await Erase("товары", clear.DeleteAsync<Product>());
        }
        if (choice.Clients)
        {
            if (!choice.Calls) // the calls stay, without their client
                await clear.NullAsync<PhoneCall>(nameof(PhoneCall.ClientId));
            await clear.DeleteAsync<CarOwnership>();
            await Erase("договоры автопарков", clear.DeleteAsync<FleetContract>());
            await Erase("машины", clear.DeleteAsync<Car>());
            await Erase("клиенты", clear.DeleteAsync<Client>());
        }
        if (choice.Calls)
            await Erase("звонки", clear.DeleteAsync<PhoneCall>()); // after everything that refers to them
        if (choice.Shifts)
            await Erase("дни графика смен", clear.DeleteAsync<WorkShift>());
        if (choice.References)
        {
            await clear.DeleteAsync<WorkDefaultExecutor>();
            await clear.DeleteAsync<WorkGroupDefaultExecutor>();
            await clear.DeleteAsync<WorkPackageItem>();
            await Erase("комплексы работ", clear.DeleteAsync<WorkPackage>());
            await Erase("работы прайса", clear.DeleteAsync<Work>());
            await clear.DeleteAsync<WorkGroup>();
            await Erase("посты", clear.DeleteAsync<Post>());
            await Erase("поставщики", clear.DeleteAsync<Supplier>());
            await clear.DeleteAsync<ProductGroup>(); // goods only, works lie in their own groups already cleaned
            await clear.DeleteAsync<Unit>();
            await clear.DeleteAsync<CashAccount>();
            await clear.DeleteAsync<ExpenseCategory>();
            // The signed-in employee stays, without a position, since the positions go.
            var keepId = clear.Column<Employee>(nameof(Employee.Id));
            // The position is cleared first because the positions are deleted below. The id is
            // formatted with the invariant culture so the SQL number has no culture separators.
            await clear.NullAsync<Employee>(nameof(Employee.PositionId), $"{keepId} = {me.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            // Pay terms go before employees and positions.
            await clear.DeleteAsync<PayTerms>();
            await Erase("сотрудники", clear.DeleteAsync<Employee>($"{keepId} <> {me.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
            await Erase("должности", clear.DeleteAsync<Position>());
        }
        // The log is cleared inside the transaction. The cleanup entry is written after the
        // commit, so it stays.
        if (choice.AuditLog)
            await clear.DeleteAsync<AuditLogEntry>();
    }

    /// <summary>The checks whose payments match the condition on the payment's order: the fiscal link runs through the payment.</summary>
    private static string ChecksOf(Deleter clear, string paymentOfOrder) =>
        $"{clear.Column<FiscalCheck>(nameof(FiscalCheck.PaymentId))} IN (SELECT {clear.Column<Payment>(nameof(Payment.Id))} " +
        $"FROM {clear.Table<Payment>()} WHERE {clear.Column<Payment>(nameof(Payment.WorkOrderId))} {paymentOfOrder})";

    /// <summary>
    /// Query helpers with columns and tables read from the model: erasing base data must not hardcode the
    /// schema, which gains a field in every version, and the model already knows where the mapping puts them.
    /// </summary>
    private sealed class Deleter(AppDbContext db)
    {
        /// <summary>Таблицы, из которых удалялось хоть что-то: после удаления их счётчики перенумеровываются.</summary>
        private readonly HashSet<Type> _touched = [];
        /// <summary>
        /// The provider decides the dialect used in RenumberAsync: PostgreSQL sequences or SQLite's
        /// sqlite_sequence.
        /// </summary>
        private readonly bool _server = db.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL";

        /// <summary>The name of the type's table in quotes.</summary>
        public string Table<T>() => Quote(db.Model.FindEntityType(typeof(T))!.GetTableName()!);

        /// <summary>The name of the entity's property's column in quotes.</summary>
        public string Column<T>(string property) =>
            Quote(db.Model.FindEntityType(typeof(T))!.FindProperty(property)!.GetColumnName());

        /// <summary>
        /// Deletes the type's rows by the condition and marks its table for renumbering.
        /// </summary>
        public Task<int> DeleteAsync<T>(string? where = null)
        {
            // The table is marked for renumbering even when the condition matches no rows.
            _touched.Add(typeof(T));
            return db.Database.ExecuteSqlRawAsync(
                "DELETE FROM " + Table<T>() + (where == null ? "" : " WHERE " + where));
        }

        /// <summary>Sets the key counters of the touched tables right after the rows left in them.</summary>
        public async Task RenumberAsync()
        {
            foreach (var type in _touched)
            {
                var entity = db.Model.FindEntityType(type)!;
                // Only tables with a single-column key generated on add have a counter. Composite
                // or assigned keys are skipped.
                if (entity.FindPrimaryKey()?.Properties is not { Count: 1 } keys || keys[0].ValueGenerated is not ValueGenerated.OnAdd)
                    continue;
                var table = entity.GetTableName()!;
                var key = Quote(keys[0].GetColumnName());
                // Work orders start at the floor from OrderNumberService; every other table starts
                // at 1.
                var floor = table == "WorkOrders" ? OrderNumberService.FloorSql(_server) : "1";
                // PostgreSQL: setval with false makes the next value exactly the argument, e.g.
                // max 41 gives 42 and an empty table gives the floor. SQLite stores the last used
                // value, hence floor - 1. A table without a sqlite_sequence row is left unchanged.
                await db.Database.ExecuteSqlRawAsync(_server
                        ? $"SELECT setval(pg_get_serial_sequence('{Quote(table)}', '{keys[0].GetColumnName()}'), GREATEST(COALESCE((SELECT MAX({key}) FROM {Quote(table)}), 0) + 1, {floor}), false)"
                        : $"UPDATE sqlite_sequence SET seq = MAX((SELECT COALESCE(MAX({key}), 0) FROM {Quote(table)}), {floor} - 1) WHERE name = '{table}'");
            }
        }

        /// <summary>Removes the settings with the given keys.</summary>
        public Task<int> SettingsAsync(params string[] keys) =>
            db.Database.ExecuteSqlRawAsync(
                $"DELETE FROM {Table<AppSetting>()} WHERE {Column<AppSetting>(nameof(AppSetting.Key))} IN ({string.Join(", ", keys.Select(k => $"'{k.Replace("'", "''")}'"))})");

        /// <summary>Clears the foreign key in the type's rows by the condition: phone calls do not die with clients.</summary>
        public Task<int> NullAsync<T>(string property, string? where = null) =>
            db.Database.ExecuteSqlRawAsync(
                $"UPDATE {Table<T>()} SET {Column<T>(property)} = NULL" + (where == null ? "" : " WHERE " + where));

        /// <summary>Names are written with double quotes, doubling an occurrence escapes it according to the standard.</summary>
        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
