/*
 * Maps the workshop's entities to tables, and routes every save through a single pipeline that
 * stamps rows, turns deletes into soft deletes, raises version counters and writes audit log rows
 * from the tracked changes. On each save, PrepareChanges runs first: it detects changes, checks
 * the write guard, and builds PendingAudit records while it edits the tracked entries.
 * BumpVersions then raises Version on every row in _bump and on rows with real changes. The base
 * save follows, then the audit rows, all in one transaction. Concurrency and serialization
 * failures come back as user-facing exceptions, and _bump is emptied after every save attempt.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace VelvoRix.Data;

/// <summary>
/// Доступ к данным.
///
/// Правила, которые контекст соблюдает САМ, — не надеемся на дисциплину вызывающего:
///
///   1. Удаление — только мягкое. «Удалить» = IsDeleted + DeletedAt, строка не уходит.
///      Удалённые строки отрезаются глобальным фильтром (<see cref="OnModelCreating"/>);
///      посмотреть удалённое можно только явным IgnoreQueryFilters().
///
///   2. Правка любой строки метит её UpdatedAt / UpdatedById.
///
///   3. Журнал пишется тут же — в транзакции, из самих изменений EF. Так нельзя
///      «обойти»: чего бы ни коснулся контекст, в журнал это попадёт.
///</summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Optional, so a context built without a user (for tools or tests) saves with null
    /// CreatedById, UpdatedById and DeletedById, and the write guard never refuses it.
    /// </summary>
    private readonly ICurrentUser? _currentUser;
    /// <summary>
    /// Supplies the single "now" that PrepareChanges stamps on every row and audit entry of one
    /// save; when none is injected it falls back to a SystemClock.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Optional. When it is null, or its Refusal is null, DemandWritable never blocks a save.
    /// </summary>
    private readonly IWriteGuard? _writeGuard;

    /// <summary>
    /// ConfigureConventions and BeginWorkAsync compare Database.ProviderName with this exact
    /// string, so the PostgreSQL column types and the RepeatableRead isolation apply only under
    /// that provider.
    /// </summary>
    public const string PostgresProvider = "Npgsql.EntityFrameworkCore.PostgreSQL";

    /// <summary>
    /// Appended to the conflict text that names who changed the row or when, so the reader learns
    /// that their edits were dropped and how to retry.
    /// </summary>
    private const string NotSaved =
        "Чтобы не затереть эти изменения, ваши не сохранены: откройте заново и повторите.";

    /// <summary>
    /// Написано человеку, который только что увидел это сообщение на своём
    /// экране. Не «последнюю запись», не «конкурентное обновление», не про
    /// транзакции — он не знает, что приложение ими пользуется.
    /// </summary>
    public const string BusyMessage =
        "Эти же данные в этот момент меняли на другом компьютере. Ничего не сохранено — повторите действие.";

    /// <summary>
    /// Журнал правок пишется тут же, вместе с сохранением, из тех же изменений,
    /// что его вызвали. Единственный осмысленный выключатель — восстановление
    /// журнала из снимка: после него каждая строка ВЫГЛЯДИТ изменённой (новые
    /// UpdatedAt, другие суррогатные ключи) и чистая запись вчерашнего состояния
    /// породила бы тысячи бессмысленных записей про «восстановление из снимка».
    /// </summary>
    public bool AuditEnabled { get; set; } = true;

    /// <summary>
    /// Rows whose Version must go up on the next save even if none of their columns changed. It
    /// compares by reference, so two distinct instances with equal keys stay separate. Touch, soft
    /// deletes, delete/restore toggles and changed work order children fill it, and it is cleared
    /// in the finally block of each save.
    /// </summary>
    private readonly HashSet<IVersioned> _bump = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The clock defaults to SystemClock, while the user and the write guard stay null when they
    /// are not given.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options, ICurrentUser? currentUser = null,
        IClock? clock = null, IWriteGuard? writeGuard = null) : base(options)
    {
        _currentUser = currentUser;
        _clock = clock ?? new SystemClock();
        _writeGuard = writeGuard;

        // Cascades and orphan deletes wait until SaveChanges. Marking a parent Deleted or
        // detaching a child therefore doesn't flip dependent entries to Deleted in the tracker
        // right away.
        ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
        ChangeTracker.DeleteOrphansTiming = CascadeTiming.OnSaveChanges;
    }

    /// <summary>
    /// Разрешает сохранение, даже когда запись запрещена.
    /// </summary>
    public bool AllowedWhenReadOnly { get; set; }

    /// <summary>
    /// Each property returns Set&lt;T&gt;() on each access instead of holding a cached field, so
    /// all of them read from the same tracked context.
    /// </summary>
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<AuditLogEntry> AuditLog => Set<AuditLogEntry>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();

    public DbSet<Position> Positions => Set<Position>();
    public DbSet<WorkGroup> WorkGroups => Set<WorkGroup>();
    public DbSet<Work> Works => Set<Work>();
    public DbSet<Post> Posts => Set<Post>();

    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierProductLink> SupplierProductLinks => Set<SupplierProductLink>();
    public DbSet<CarMake> CarMakes => Set<CarMake>();
    public DbSet<CarModel> CarModels => Set<CarModel>();
    public DbSet<ProductGroup> ProductGroups => Set<ProductGroup>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<MarkupRule> MarkupRules => Set<MarkupRule>();
    public DbSet<Client> Clients => Set<Client>();
    public DbSet<Car> Cars => Set<Car>();
    public DbSet<CarOwnership> CarOwnerships => Set<CarOwnership>();

    public DbSet<Product> Products => Set<Product>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ReceiptLine> ReceiptLines => Set<ReceiptLine>();
    public DbSet<Batch> Batches => Set<Batch>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<WriteOff> WriteOffs => Set<WriteOff>();
    public DbSet<WriteOffLine> WriteOffLines => Set<WriteOffLine>();
    public DbSet<SupplierReturn> SupplierReturns => Set<SupplierReturn>();
    public DbSet<SupplierReturnLine> SupplierReturnLines => Set<SupplierReturnLine>();
    public DbSet<Inventory> Inventories => Set<Inventory>();
    public DbSet<InventoryLine> InventoryLines => Set<InventoryLine>();
    public DbSet<WorkPackage> WorkPackages => Set<WorkPackage>();
    public DbSet<WorkPackageItem> WorkPackageItems => Set<WorkPackageItem>();

    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();
    public DbSet<WorkOrderWork> WorkOrderWorks => Set<WorkOrderWork>();
    public DbSet<WorkOrderExecutor> WorkOrderExecutors => Set<WorkOrderExecutor>();
    public DbSet<WorkOrderPart> WorkOrderParts => Set<WorkOrderPart>();
    public DbSet<PartReservation> PartReservations => Set<PartReservation>();
    public DbSet<CashAccount> CashAccounts => Set<CashAccount>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<TireStorage> TireStorages => Set<TireStorage>();
    public DbSet<FleetContract> FleetContracts => Set<FleetContract>();
    public DbSet<FleetDocument> FleetDocuments => Set<FleetDocument>();

    public DbSet<OrderPhoto> OrderPhotos => Set<OrderPhoto>();
    public DbSet<OrderPhotoData> OrderPhotoData => Set<OrderPhotoData>();

    public DbSet<FiscalCheck> FiscalChecks => Set<FiscalCheck>();
    public DbSet<CardOperation> CardOperations => Set<CardOperation>();
    public DbSet<IssuedDocument> IssuedDocuments => Set<IssuedDocument>();
    public DbSet<PayTerms> PayTerms => Set<PayTerms>();
    public DbSet<ClientMessage> ClientMessages => Set<ClientMessage>();
    public DbSet<CashOperation> CashOperations => Set<CashOperation>();
    public DbSet<WorkShift> WorkShifts => Set<WorkShift>();
    public DbSet<WorkDefaultExecutor> WorkDefaultExecutors => Set<WorkDefaultExecutor>();
    public DbSet<WorkGroupDefaultExecutor> WorkGroupDefaultExecutors => Set<WorkGroupDefaultExecutor>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<CashShift> CashShifts => Set<CashShift>();
    public DbSet<CashDifferenceReview> CashDifferenceReviews => Set<CashDifferenceReview>();
    public DbSet<PhoneDevice> PhoneDevices => Set<PhoneDevice>();
    public DbSet<PhoneCall> PhoneCalls => Set<PhoneCall>();
    public DbSet<MaintenanceItem> MaintenanceItems => Set<MaintenanceItem>();
    public DbSet<CarMaintenanceMark> CarMaintenanceMarks => Set<CarMaintenanceMark>();
    public DbSet<RecommendationMark> RecommendationMarks => Set<RecommendationMark>();
    public DbSet<ClientPhrase> ClientPhrases => Set<ClientPhrase>();
    public DbSet<SearchChoice> SearchChoices => Set<SearchChoice>();
    public DbSet<AiJob> AiJobs => Set<AiJob>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Предупреждает о запросе, где глобальный фильтр действует на
        // обязательного родителя.
        optionsBuilder.ConfigureWarnings(w =>
            w.Ignore(CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning));
    }

    /// <summary>
    /// datetime без таймзоны — по договорённости приложения, что все даты в одном
    /// поясе.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Other providers, such as an in-memory or SQLite one used elsewhere, keep EF's default
        // column types. The convention only runs when the provider name matches exactly.
        if (Database.ProviderName != PostgresProvider)
            return;

        // This applies to every DateTime property in the model, so stored values carry no offset
        // and are read back exactly as written.
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");

        // This is a convention for every string property. The per-property HasMaxLength calls in
        // OnModelCreating still add length metadata on top of it.
        configurationBuilder.Properties<string>().HaveColumnType("text");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Settings are keyed by their Key string rather than a surrogate id, so one row exists per
        // key.
        modelBuilder.Entity<AppSetting>()
            .HasKey(s => s.Key);

        // The log does not use soft delete or versioning itself. PrepareChanges never sees its
        // rows, because the save methods write them with a direct base save.
        modelBuilder.Entity<AuditLogEntry>(b =>
        {
            // Enum values are stored as their names in a column of at most 32 characters. Renaming
            // an enum member therefore orphans the existing rows.
            b.Property(e => e.Action).HasConversion<string>().HasMaxLength(32);
            b.HasIndex(e => e.Timestamp);
            b.HasIndex(e => e.WorkOrderId);
            // When an employee row is physically removed, their log entries stay and EmployeeId is
            // set to null.
            b.HasOne(e => e.Employee).WithMany().HasForeignKey(e => e.EmployeeId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Employee>(b =>
        {
            b.Property(e => e.FullName).HasMaxLength(200);
            b.Property(e => e.Inn).HasMaxLength(12);
            b.HasIndex(e => e.FullName);
            // Restrict makes the database refuse to delete a position that employees still
            // reference, instead of cascading.
            b.HasOne(e => e.Position).WithMany().HasForeignKey(e => e.PositionId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Position>()
            .Property(p => p.PayScheme).HasConversion<string>().HasMaxLength(32);

        // Rows inserted without an ApiKind get None as the column default.
        modelBuilder.Entity<Supplier>()
            .Property(s => s.ApiKind).HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(SupplierApiKind.None);

        modelBuilder.Entity<SupplierProductLink>(b =>
        {
            // A supplier can link an article/brand pair to a product only once, so a second link
            // for the same three keys fails on insert.
            b.HasIndex(l => new { l.SupplierId, l.ArticleKey, l.BrandKey }).IsUnique();
            // Deleting either the supplier or the product removes its links at the database level.
            b.HasOne(l => l.Supplier).WithMany().HasForeignKey(l => l.SupplierId)
                .OnDelete(DeleteBehavior.Cascade);
            b.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Work>(b =>
        {
            b.HasIndex(w => w.Name);
            b.HasOne(w => w.WorkGroup).WithMany().HasForeignKey(w => w.WorkGroupId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CarMake>()
            .HasIndex(m => m.Name);
        modelBuilder.Entity<CarModel>(b =>
        {
            b.HasIndex(m => new { m.CarMakeId, m.Name });
            // The make owns a Models collection, and a make with models cannot be deleted.
            b.HasOne(m => m.CarMake).WithMany(m => m.Models)
                .HasForeignKey(m => m.CarMakeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<MarkupRule>()
            .HasIndex(r => r.FromPrice);

        modelBuilder.Entity<Client>(b =>
        {
            b.Property(c => c.Type).HasConversion<string>().HasMaxLength(16);
            b.Property(c => c.Name).HasMaxLength(300);
            b.HasIndex(c => c.SearchText);
            b.Property(c => c.ExternalId).HasMaxLength(64);
            b.HasIndex(c => c.ExternalId);
            // ClosingDocs defaults to Upd for client rows inserted without a value.
            b.Property(c => c.ClosingDocs).HasConversion<string>().HasMaxLength(16)
                .HasDefaultValue(ClosingDocs.Upd);
        });

        modelBuilder.Entity<Car>(b =>
        {
            b.HasIndex(c => c.PlateKey);
            b.HasIndex(c => c.VinKey);
            b.Property(c => c.ExternalId).HasMaxLength(64);
            b.HasIndex(c => c.ExternalId);
        });

        modelBuilder.Entity<Product>(b =>
        {
            // This is a composite lookup by normalized article and brand. It is not unique, so
            // duplicate products are possible at this level.
            b.HasIndex(p => new { p.ArticleKey, p.BrandKey });
            b.HasIndex(p => p.SearchText);
            b.HasOne(p => p.Unit).WithMany().HasForeignKey(p => p.UnitId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(p => p.ProductGroup).WithMany().HasForeignKey(p => p.ProductGroupId)
                .OnDelete(DeleteBehavior.Restrict);
            b.Property(p => p.Marking).HasConversion<string>().HasMaxLength(16);
            b.Property(p => p.Gtin).HasMaxLength(14);
            b.HasIndex(p => p.Gtin);
        });

        // A receipt owns its lines through a cascade, while its supplier, cash account and
        // products are held by Restrict.
        modelBuilder.Entity<Receipt>(b =>
        {
            b.Property(r => r.Source).HasConversion<string>().HasMaxLength(16);
            b.HasIndex(r => r.Date);
            b.HasIndex(r => new { r.SupplierId, r.ExternalOrderId });
            b.HasOne(r => r.Supplier).WithMany().HasForeignKey(r => r.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting a receipt row physically removes its lines. Soft deletes never reach the
            // database as DELETE, so this fires only for hard deletes.
            b.HasMany(r => r.Lines).WithOne(l => l.Receipt).HasForeignKey(l => l.ReceiptId)
                .OnDelete(DeleteBehavior.Cascade);
            b.Property(r => r.PaymentMethod).HasConversion<string>().HasMaxLength(16);
            b.HasOne(r => r.CashAccount).WithMany().HasForeignKey(r => r.CashAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            b.Property(r => r.Delivery).HasConversion<string>().HasMaxLength(16)
                .HasDefaultValue(ReceiptDelivery.None);
            b.Property(r => r.PlannedPayment).HasConversion<string>().HasMaxLength(16);
            b.HasIndex(r => r.Delivery);
        });

        modelBuilder.Entity<ReceiptLine>(b =>
        {
            b.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // The (ProductId, QuantityLeft) index serves lookups of a product's batches by remaining
        // quantity.
        modelBuilder.Entity<Batch>(b =>
        {
            // Index order matters here: queries that filter by product and then by quantity left
            // can use it.
            b.HasIndex(x => new { x.ProductId, x.QuantityLeft });
            b.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(x => x.ReceiptLine).WithMany().HasForeignKey(x => x.ReceiptLineId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Each movement points back to its source document through the (DocumentType, DocumentId)
        // pair, which is indexed but has no foreign key.
        modelBuilder.Entity<StockMovement>(b =>
        {
            b.Property(m => m.Type).HasConversion<string>().HasMaxLength(32);
            b.Property(m => m.DocumentType).HasConversion<string>().HasMaxLength(32);
            b.HasIndex(m => new { m.ProductId, m.Date });
            b.HasIndex(m => new { m.DocumentType, m.DocumentId });
            b.HasOne(m => m.Product).WithMany().HasForeignKey(m => m.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
            // If a batch is physically removed, the movements that reference it stay and lose
            // their BatchId.
            b.HasOne(m => m.Batch).WithMany().HasForeignKey(m => m.BatchId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // Write-off lines, return lines, inventory lines and work package items below follow the
        // same pattern: they are owned by cascade from their document, while the product they
        // reference is held by Restrict.
        modelBuilder.Entity<WriteOff>()
            .HasMany(w => w.Lines).WithOne(l => l.WriteOff).HasForeignKey(l => l.WriteOffId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<WriteOffLine>()
            .HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<SupplierReturn>(b =>
        {
            b.HasOne(r => r.Supplier).WithMany().HasForeignKey(r => r.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasMany(r => r.Lines).WithOne(l => l.SupplierReturn)
                .HasForeignKey(l => l.SupplierReturnId)
                .OnDelete(DeleteBehavior.Cascade);
            b.Property(r => r.RefundMethod).HasConversion<string>().HasMaxLength(16);
            b.HasOne(r => r.Employee).WithMany().HasForeignKey(r => r.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(r => r.CashAccount).WithMany().HasForeignKey(r => r.CashAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<SupplierReturnLine>(b =>
        {
            b.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(l => l.Batch).WithMany().HasForeignKey(l => l.BatchId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Inventory>(b =>
        {
            b.HasOne(i => i.ProductGroup).WithMany().HasForeignKey(i => i.ProductGroupId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasMany(i => i.Lines).WithOne(l => l.Inventory).HasForeignKey(l => l.InventoryId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<InventoryLine>()
            .HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<WorkPackage>()
            .HasMany(p => p.Items).WithOne(i => i.WorkPackage).HasForeignKey(i => i.WorkPackageId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<WorkPackageItem>(b =>
        {
            b.HasOne(i => i.Work).WithMany().HasForeignKey(i => i.WorkId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // The work order's status is stored as text, and each common filter column (date, status,
        // client, car, document date, contract) gets its own index.
        modelBuilder.Entity<WorkOrder>(b =>
        {
            b.Property(o => o.Status).HasConversion<string>().HasMaxLength(16);
            b.HasIndex(o => o.Date);
            b.HasIndex(o => o.Status);
            b.HasIndex(o => o.ClientId);
            b.HasIndex(o => o.CarId);
            b.HasIndex(o => o.DocDate);
            b.HasOne(o => o.Client).WithMany().HasForeignKey(o => o.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.Car).WithMany().HasForeignKey(o => o.CarId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.Master).WithMany().HasForeignKey(o => o.MasterId)
                .OnDelete(DeleteBehavior.Restrict);
            // Works and parts are owned by the order and cascade with it. The BumpVersions method
            // relies on these WorkOrderId links to find the parent order.
            b.HasMany(o => o.Works).WithOne(w => w.WorkOrder).HasForeignKey(w => w.WorkOrderId)
                .OnDelete(DeleteBehavior.Cascade);
            b.HasMany(o => o.Parts).WithOne(p => p.WorkOrder).HasForeignKey(p => p.WorkOrderId)
                .OnDelete(DeleteBehavior.Cascade);
            // Payments are not owned. An order that still has payments cannot be physically
            // deleted.
            b.HasMany(o => o.Payments).WithOne(p => p.WorkOrder).HasForeignKey(p => p.WorkOrderId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasIndex(o => o.ContractId);
            b.HasOne(o => o.Contract).WithMany().HasForeignKey(o => o.ContractId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.FleetDocument).WithMany().HasForeignKey(o => o.FleetDocumentId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // Each work line owns its executors through a cascade.
        modelBuilder.Entity<WorkOrderWork>(b =>
        {
            b.HasOne(w => w.Work).WithMany().HasForeignKey(w => w.WorkId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasMany(w => w.Executors).WithOne(e => e.WorkOrderWork)
                .HasForeignKey(e => e.WorkOrderWorkId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<WorkOrderExecutor>()
            .HasOne(e => e.Employee).WithMany().HasForeignKey(e => e.EmployeeId)
            .OnDelete(DeleteBehavior.Restrict);
        // Кто назначил сумму строке.
        modelBuilder.Entity<WorkOrderExecutor>()
            .HasOne(e => e.PaySetBy).WithMany().HasForeignKey(e => e.PaySetById)
            .OnDelete(DeleteBehavior.Restrict);
        // Parts own their reservations. The ProductId index supports looking up order parts by
        // product.
        modelBuilder.Entity<WorkOrderPart>(b =>
        {
            b.HasOne(p => p.Product).WithMany().HasForeignKey(p => p.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
            // Removing a part row physically removes its batch reservations.
            b.HasMany(p => p.Reservations).WithOne(r => r.WorkOrderPart)
                .HasForeignKey(r => r.WorkOrderPartId)
                .OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(p => p.ProductId);
        });
        modelBuilder.Entity<PartReservation>(b =>
        {
            b.HasOne(r => r.Batch).WithMany().HasForeignKey(r => r.BatchId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasIndex(r => r.BatchId);
        });

        modelBuilder.Entity<CashAccount>()
            .Property(c => c.Type).HasConversion<string>().HasMaxLength(16);
        // Payments use Restrict on every reference, so clients, cash accounts and the cancelling
        // employee cannot be removed while payments point at them.
        modelBuilder.Entity<Payment>(b =>
        {
            b.HasIndex(p => p.Date);
            b.Property(p => p.Kind).HasConversion<string>().HasMaxLength(32);
            b.HasOne(p => p.Client).WithMany().HasForeignKey(p => p.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(p => p.CashAccount).WithMany().HasForeignKey(p => p.CashAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(p => p.CanceledBy).WithMany().HasForeignKey(p => p.CanceledById)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // A cash operation can reference a receipt, a supplier return, an expense category, an
        // employee and a shift. PairId is indexed but has no foreign key.
        modelBuilder.Entity<CashOperation>(b =>
        {
            b.HasIndex(o => o.Date);
            b.Property(o => o.Kind).HasConversion<string>().HasMaxLength(32);
            b.HasOne(o => o.CashAccount).WithMany().HasForeignKey(o => o.CashAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.Receipt).WithMany().HasForeignKey(o => o.ReceiptId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.SupplierReturn).WithMany().HasForeignKey(o => o.SupplierReturnId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.ExpenseCategory).WithMany().HasForeignKey(o => o.ExpenseCategoryId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.Employee).WithMany().HasForeignKey(o => o.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.CashShift).WithMany().HasForeignKey(o => o.CashShiftId)
                .OnDelete(DeleteBehavior.Restrict);
            // PairId is looked up through this index. No relationship is declared for it.
            b.HasIndex(o => o.PairId);
            b.HasOne(o => o.CanceledBy).WithMany().HasForeignKey(o => o.CanceledById)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // Default executors hang off the Work's DefaultExecutors collection and vanish with the
        // work. The employee they name is Restrict.
        modelBuilder.Entity<WorkDefaultExecutor>(b =>
        {
            b.HasOne(e => e.Work).WithMany(w => w.DefaultExecutors)
                .HasForeignKey(e => e.WorkId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(e => e.Employee).WithMany().HasForeignKey(e => e.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<WorkGroupDefaultExecutor>(b =>
        {
            b.HasOne(e => e.WorkGroup).WithMany(g => g.DefaultExecutors)
                .HasForeignKey(e => e.WorkGroupId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(e => e.Employee).WithMany().HasForeignKey(e => e.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // ClosedBy is a second link to Employee, next to the one who opened the shift.
        modelBuilder.Entity<CashShift>(b =>
        {
            b.HasIndex(s => s.OpenedAt);
            b.HasOne(s => s.Employee).WithMany().HasForeignKey(s => s.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(s => s.CashAccount).WithMany().HasForeignKey(s => s.CashAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(s => s.ClosedBy).WithMany().HasForeignKey(s => s.ClosedById)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // На одну кассовую операцию — ровно одно решение по расхождению.
        modelBuilder.Entity<CashDifferenceReview>(b =>
        {
            // The unique index makes a second review for the same operation fail at insert.
            b.HasIndex(r => r.CashOperationId).IsUnique();
            b.HasIndex(r => r.ResolvedAt);
            b.HasOne(r => r.CashOperation).WithMany().HasForeignKey(r => r.CashOperationId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(r => r.ChargedEmployee).WithMany().HasForeignKey(r => r.ChargedEmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(r => r.ResolvedBy).WithMany().HasForeignKey(r => r.ResolvedById)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Calls are keyed by a unique CallKey, so inserting the same call twice fails instead of
        // duplicating it.
        modelBuilder.Entity<PhoneCall>(b =>
        {
            b.HasIndex(c => c.CallKey).IsUnique();
            b.HasIndex(c => c.NumberKey);
            b.HasIndex(c => c.StartedAt);
            b.Property(c => c.CallKey).HasMaxLength(64);
            b.Property(c => c.Number).HasMaxLength(40);
            b.Property(c => c.NumberKey).HasMaxLength(20);
            // Calls outlive the client or employee they were matched to. The link is nulled and
            // the call is kept.
            b.HasOne(c => c.Client).WithMany().HasForeignKey(c => c.ClientId)
                .OnDelete(DeleteBehavior.SetNull);
            b.HasOne(c => c.Employee).WithMany().HasForeignKey(c => c.EmployeeId)
                .OnDelete(DeleteBehavior.SetNull);
        });
        modelBuilder.Entity<PhoneDevice>(b =>
        {
            // Each device token hash may appear only once.
            b.HasIndex(d => d.TokenHash).IsUnique();
            b.Property(d => d.Name).HasMaxLength(100);
            b.Property(d => d.Pc).HasMaxLength(64);
        });

        modelBuilder.Entity<WorkShift>(b =>
        {
            // Не больше одной записи о явке за один день.
            b.HasIndex(s => new { s.EmployeeId, s.Date }).IsUnique();
            b.HasIndex(s => s.Date);
            b.HasOne(s => s.Employee).WithMany().HasForeignKey(s => s.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<Appointment>(b =>
        {
            b.HasIndex(a => a.Start);
            b.HasOne(a => a.Post).WithMany().HasForeignKey(a => a.PostId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(a => a.Client).WithMany().HasForeignKey(a => a.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(a => a.Car).WithMany().HasForeignKey(a => a.CarId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(a => a.Employee).WithMany().HasForeignKey(a => a.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<TireStorage>(b =>
        {
            b.HasIndex(t => t.IssuedAt);
            b.HasIndex(t => t.ClientId);
            b.HasOne(t => t.Client).WithMany().HasForeignKey(t => t.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(t => t.Car).WithMany().HasForeignKey(t => t.CarId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<FleetContract>(b =>
        {
            b.HasIndex(c => c.ClientId);
            b.Property(c => c.Number).HasMaxLength(64);
            b.HasOne(c => c.Client).WithMany().HasForeignKey(c => c.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<FleetDocument>(b =>
        {
            b.HasIndex(d => d.ContractId);
            b.HasOne(d => d.Contract).WithMany().HasForeignKey(d => d.ContractId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Photo metadata lives here. The bytes are in OrderPhotoData, so listing photos need not
        // load image data.
        modelBuilder.Entity<OrderPhoto>(b =>
        {
            b.HasIndex(p => p.WorkOrderId);
            b.Property(p => p.Kind).HasConversion<string>().HasMaxLength(16);
            b.Property(p => p.Pc).HasMaxLength(64);
            b.Property(p => p.FileName).HasMaxLength(260);
            b.HasOne(p => p.WorkOrder).WithMany().HasForeignKey(p => p.WorkOrderId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(p => p.Employee).WithMany().HasForeignKey(p => p.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // The data row shares its primary key with its OrderPhoto, which makes this one-to-one.
        modelBuilder.Entity<OrderPhotoData>(b =>
        {
            // The Id is not generated, so the caller must set it to the id of the photo it belongs
            // to before inserting.
            b.Property(d => d.Id).ValueGeneratedNever();
            // Deleting the photo row removes its data row with it.
            b.HasOne(d => d.Photo).WithOne().HasForeignKey<OrderPhotoData>(d => d.Id)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<IssuedDocument>(b =>
        {
            b.HasIndex(d => d.WorkOrderId);
        });

        modelBuilder.Entity<PayTerms>(b =>
        {
            b.HasIndex(t => t.EmployeeId);
        });

        modelBuilder.Entity<CardOperation>(b =>
        {
            b.HasIndex(o => o.State);
            b.Property(o => o.Kind).HasConversion<string>().HasMaxLength(16);
            b.Property(o => o.State).HasConversion<string>().HasMaxLength(16);
            b.Property(o => o.For).HasConversion<string>().HasMaxLength(32);
            b.Property(o => o.CheckKind).HasConversion<string>().HasMaxLength(16);
            b.Property(o => o.Pc).HasMaxLength(64);
            b.Property(o => o.IdCommand).HasMaxLength(40);
            b.Property(o => o.CardId).HasMaxLength(64);
        });

        modelBuilder.Entity<FiscalCheck>(b =>
        {
            b.HasIndex(c => c.PaymentId);
            b.HasIndex(c => c.State);
            b.Property(c => c.Kind).HasConversion<string>().HasMaxLength(16);
            b.Property(c => c.State).HasConversion<string>().HasMaxLength(16);
            b.Property(c => c.Pc).HasMaxLength(64);
            b.Property(c => c.IdCommand).HasMaxLength(40);
            b.Property(c => c.CardId).HasMaxLength(64);
            b.HasOne(c => c.Payment).WithMany().HasForeignKey(c => c.PaymentId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(c => c.Employee).WithMany().HasForeignKey(c => c.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ClientMessage>(b =>
        {
            b.HasIndex(m => m.State);
            b.HasIndex(m => m.ClientId);
            b.HasOne(m => m.Client).WithMany().HasForeignKey(m => m.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // The (ClientId, To) and (CarId, To) indexes serve current-owner lookups from both sides.
        // Car.Ownerships is the inverse collection.
        modelBuilder.Entity<CarOwnership>(b =>
        {
            b.HasIndex(o => new { o.ClientId, o.To });
            b.HasIndex(o => new { o.CarId, o.To });
            b.HasOne(o => o.Car).WithMany(c => c.Ownerships).HasForeignKey(o => o.CarId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.Client).WithMany().HasForeignKey(o => o.ClientId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<MaintenanceItem>(b =>
        {
            b.Property(i => i.Name).HasMaxLength(200);
        });
        modelBuilder.Entity<CarMaintenanceMark>(b =>
        {
            b.HasIndex(m => m.CarId);
            b.HasOne(m => m.Car).WithMany().HasForeignKey(m => m.CarId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(m => m.MaintenanceItem).WithMany().HasForeignKey(m => m.MaintenanceItemId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<RecommendationMark>(b =>
        {
            // One mark per recommendation text key per order.
            b.HasIndex(m => new { m.WorkOrderId, m.TextKey }).IsUnique();
            b.Property(m => m.State).HasConversion<string>().HasMaxLength(16);
            b.HasOne(m => m.WorkOrder).WithMany().HasForeignKey(m => m.WorkOrderId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SearchChoice>(b =>
        {
            // A (kind, query, item) triple is stored only once.
            b.HasIndex(c => new { c.Kind, c.Query, c.ItemId }).IsUnique();
            b.Property(c => c.Kind).HasMaxLength(16);
            b.Property(c => c.Query).HasMaxLength(200);
        });

        // Jobs are indexed by Key, and by State together with Id for taking jobs of a state in id
        // order.
        modelBuilder.Entity<AiJob>(b =>
        {
            b.HasIndex(j => j.Key);
            b.HasIndex(j => new { j.State, j.Id });
            b.Property(j => j.Kind).HasMaxLength(32);
            b.Property(j => j.Key).HasMaxLength(120);
            b.Property(j => j.State).HasConversion<string>().HasMaxLength(16);
            b.Property(j => j.AskedBy).HasMaxLength(64);
            b.Property(j => j.AnsweredBy).HasMaxLength(64);
        });

        modelBuilder.Entity<Organization>(b =>
        {
            b.Property(o => o.Name).HasMaxLength(300);
            b.Property(o => o.VatMode).HasConversion<string>().HasMaxLength(16)
                .HasDefaultValue(VatMode.None);
        });

        // Мягкое удаление — у любой строки, которая его поддерживает:
        // глобальный фильтр прячет удалённые из любого запроса.
        foreach (var t in modelBuilder.Model.GetEntityTypes())
        {
            // HasQueryFilter needs a lambda typed to the entity, so e => !e.IsDeleted is built
            // through expression trees for each soft-deletable CLR type. Queries on those types
            // then skip deleted rows unless IgnoreQueryFilters() is used.
            if (typeof(ISoftDeletable).IsAssignableFrom(t.ClrType))
            {
                var p = Expression.Parameter(t.ClrType, "e");
                var flag = Expression.Not(Expression.Property(p, nameof(ISoftDeletable.IsDeleted)));
                modelBuilder.Entity(t.ClrType).HasQueryFilter(Expression.Lambda(flag, p));
            }
        }
        // Marking Version as a concurrency token makes EF add "WHERE Version = original" to every
        // UPDATE and DELETE of these rows. If that matches zero rows, the save throws
        // DbUpdateConcurrencyException, which SaveChanges turns into a ConflictException.
        foreach (var t in modelBuilder.Model.GetEntityTypes()
            .Where(t => typeof(IVersioned).IsAssignableFrom(t.ClrType)))
            modelBuilder.Entity(t.ClrType).Property(nameof(IVersioned.Version)).IsConcurrencyToken();
    }

    /// <summary>
    /// Forces the row's Version up on the next save even when none of its columns changed. A
    /// detached row is attached as Unchanged first, so BumpVersions can find it among the tracked
    /// entries.
    /// </summary>
    public void Touch(IVersioned row)
    {
        if (Entry(row).State == EntityState.Detached)
            Attach(row);
        _bump.Add(row);
    }

    /// <summary>
    /// Sets the row's original Version to the one the caller saw, so the concurrency check compares
    /// against that value and not against the one just loaded. For example, the screen saw 5 and
    /// the row now holds 6: the UPDATE runs WHERE Version = 5, matches nothing, and the save fails
    /// with a conflict. When seen is null, nothing changes.
    /// </summary>
    public void ExpectVersion(IVersioned row, int? seen)
    {
        if (seen is int v)
            Entry(row).Property(nameof(IVersioned.Version)).OriginalValue = v;
    }

    /// <summary>
    /// Under PostgreSQL, RepeatableRead makes concurrent writers to the same rows fail at write or
    /// commit time instead of silently overwriting each other. The wrapper turns such commit
    /// failures into BusyMessage.
    /// </summary>
    public async Task<IDbContextTransaction> BeginWorkAsync(CancellationToken cancellationToken = default) =>
        new WorkTransaction(Database.ProviderName == PostgresProvider
            ? await Database.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken)
            : await Database.BeginTransactionAsync(cancellationToken));

    /// <summary>
    /// Walks the InnerException chain, because the provider exception is often nested inside EF's
    /// update exceptions. 40001 is the standard SQLSTATE for a serialization failure, and 40P01 is
    /// PostgreSQL's deadlock code.
    /// </summary>
    public static bool IsSerializationFailure(Exception ex)
    {
        // The loop ends when InnerException is null, so an exception with no DbException in its
        // chain returns false.
        for (; ex != null; ex = ex.InnerException!)
            if (ex is DbException { SqlState: "40001" or "40P01" })
                return true;
        return false;
    }

    /// <summary>
    /// EF's parameterless SaveChanges() calls this overload, so every synchronous save passes
    /// through here.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        try
        {
            // PrepareChanges runs DetectChanges, applies stamps, soft deletes and version bumps,
            // and returns one record for each row to log. The list is empty when audit is off.
            var pending = PrepareChanges();
            // With nothing to log, a single base save is enough, and no extra transaction is
            // opened.
            if (pending.Count == 0)
                return base.SaveChanges(acceptAllChangesOnSuccess);

            // A new transaction is opened only when none is active. If the caller already began
            // one (for example through BeginWorkAsync), this save joins it and leaves the commit
            // to the caller. Disposing tx without a commit rolls back both the data and the log.
            using var tx = Database.CurrentTransaction == null ? Database.BeginTransaction() : null;

            // The data rows are saved first, so added rows have their generated Ids before
            // ToLogEntry reads Entity.Id and describes the values after the save.
            var result = base.SaveChanges(true);
            // The log rows are built only now, from the saved entries, so EntityId and WorkOrderId
            // hold database values.
            AuditLog.AddRange(pending.Select(p => p.ToLogEntry()));
            // The base save is called directly, so the log rows themselves skip PrepareChanges:
            // they get no stamps, no version bumps and no audit of their own.
            base.SaveChanges(true);

            // tx is null when a transaction was joined, so this commits only a transaction it
            // opened itself.
            tx?.Commit();
            return result;
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // Only the first conflicting entry is used to build the message.
            var entry = ex.Entries.FirstOrDefault();
            PropertyValues? values = null;
            string? name = null;
            try
            {
                // GetDatabaseValues returns null when the row no longer exists, which
                // ConflictMessage reports as a deletion. When the row exists, the employee who
                // last updated it is looked up past the soft-delete filter, so an employee who was
                // since removed is still named.
                values = entry?.GetDatabaseValues();
                if (values != null && UpdatedBy(values) is int id)
                    name = Employees.IgnoreQueryFilters().Where(e => e.Id == id).Select(e => e.FullName).FirstOrDefault();
            }
            catch (Exception) { entry = null; }

            // If the lookup above threw, entry is null and the message falls back to BusyMessage.
            // The last argument is true only when the row was found missing, not when the lookup
            // failed.
            throw new ConflictException(ConflictMessage(entry, values, name), ex, entry != null && values == null);
        }
        catch (Exception ex) when (ex is not ServiceException && IsSerializationFailure(ex))
        {
            // The when-filter excludes ServiceException, so refusals from DemandWritable and
            // messages already wrapped pass through unchanged even though their inner exception is
            // a serialization failure.
            throw new ServiceException(BusyMessage, ex);
        }
        finally
        {
            // Cleared on success and on failure alike, so a failed save doesn't force version
            // bumps on the next attempt.
            _bump.Clear();
        }
    }

    /// <summary>
    /// The asynchronous mirror of SaveChanges, with the same steps, order and exception mapping.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // PrepareChanges itself is synchronous, and only the database calls below are awaited.
            var pending = PrepareChanges();
            if (pending.Count == 0)
                return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

            // As in SaveChanges: a new transaction is opened only if none is active, and it is
            // disposed asynchronously, which rolls it back unless it was committed.
            await using var tx = Database.CurrentTransaction == null
                ? await Database.BeginTransactionAsync(cancellationToken)
                : null;

            // The data rows are saved first so their generated Ids exist for the log rows built
            // next.
            var result = await base.SaveChangesAsync(true, cancellationToken);
            // The log rows are created from the entries as they are after the save, then written
            // with a direct base call.
            AuditLog.AddRange(pending.Select(p => p.ToLogEntry()));
            await base.SaveChangesAsync(true, cancellationToken);

            if (tx != null)
                await tx.CommitAsync(cancellationToken);
            return result;
        }
        catch (DbUpdateConcurrencyException ex)
        {
            var entry = ex.Entries.FirstOrDefault();
            PropertyValues? values = null;
            string? name = null;
            try
            {
                // A null entry skips the database read. Null values then mean either that no entry
                // was reported or that the row is gone, and the last ConflictException argument
                // tells the two apart.
                values = entry == null ? null : await entry.GetDatabaseValuesAsync(cancellationToken);
                if (values != null && UpdatedBy(values) is int id)
                    name = await Employees.IgnoreQueryFilters().Where(e => e.Id == id).Select(e => e.FullName)
                        .FirstOrDefaultAsync(cancellationToken);
            }
            catch (Exception) { entry = null; }

            // Same mapping as in SaveChanges: a failed lookup gives BusyMessage, and a missing row
            // gives the deletion text.
            throw new ConflictException(ConflictMessage(entry, values, name), ex, entry != null && values == null);
        }
        catch (Exception ex) when (ex is not ServiceException && IsSerializationFailure(ex))
        {
            // Only serialization failures and deadlocks that are not already ServiceExceptions
            // become BusyMessage. Other exceptions propagate unchanged.
            throw new ServiceException(BusyMessage, ex);
        }
        finally
        {
            _bump.Clear();
        }
    }

    /// <summary>
    /// Returns the UpdatedById column of the row as it is in the database, or null when the entity
    /// type has no such property, so ConflictMessage can name the last editor.
    /// </summary>
    private static int? UpdatedBy(PropertyValues values) =>
        values.Properties.Any(p => p.Name == nameof(EntityBase.UpdatedById))
            ? (int?)values[nameof(EntityBase.UpdatedById)]
            : null;

    /// <summary>
    /// Текст о конфликте правок. <paramref name="values"/> — строка в базе сейчас;
    /// null — её уже удалили.
    /// </summary>
    private static string ConflictMessage(EntityEntry? entry, PropertyValues? values, string? name)
    {
        // Conflicts on entries that are not EntityBase get the generic BusyMessage.
        if (entry?.Entity is not EntityBase row)
            return BusyMessage;

        // Uses the row's own title when it has one, and otherwise the caption of its entity type.
        var title = (row as IHasTitle)?.Title ?? AuditFormatter.EntityCaption(entry.Metadata.ClrType);
        // Null values mean the row is already gone from the database.
        if (values == null)
            return $"«{title}» удалили в другом окне или на другом компьютере. Ваши изменения не сохранены.";

        // Formats the database's UpdatedAt as day.month and hours:minutes. It stays null when that
        // value is not a DateTime.
        var date = values[nameof(EntityBase.UpdatedAt)] is DateTime d ? d.ToString("dd.MM HH:mm") : null;
        // Joins whichever of the editor's name and the date are present. With both present you get
        // "name, date"; with only the date you get just the date.
        var what = string.Join(", ", new[] { name, date }.Where(s => s != null));

        // With a name or a date the text names them in parentheses. With neither it falls back to
        // the generic wording.
        return what.Length > 0
            ? $"«{title}» изменили, пока окно было открыто ({what}). {NotSaved}"
            : $"«{title}» изменили в другом окне или на другом компьютере, пока окно было открыто. Чтобы не затереть эти изменения, ваши не сохранены: откройте заново и повторите.";
    }

    /// <summary>
    /// A transparent wrapper that changes only Commit: a serialization failure or deadlock at
    /// commit becomes a ServiceException carrying BusyMessage. Rollback and disposal pass straight
    /// to the inner transaction.
    /// </summary>
    private sealed class WorkTransaction(IDbContextTransaction inner) : IDbContextTransaction
    {
        public Guid TransactionId => inner.TransactionId;

        /// <summary>
        /// Under RepeatableRead, PostgreSQL can report a write conflict only at commit, so commit
        /// is the point where the failure is mapped.
        /// </summary>
        public void Commit()
        {
            try { inner.Commit(); }
            catch (Exception ex) when (IsSerializationFailure(ex))
            {
                throw new ServiceException(BusyMessage, ex);
            }
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            try { await inner.CommitAsync(cancellationToken); }
            catch (Exception ex) when (IsSerializationFailure(ex))
            {
                throw new ServiceException(BusyMessage, ex);
            }
        }

        /// <summary>
        /// Rollback and Dispose need no mapping and forward to the inner transaction as they are.
        /// </summary>
        public void Rollback() => inner.Rollback();
        public Task RollbackAsync(CancellationToken cancellationToken = default) => inner.RollbackAsync(cancellationToken);
        public void Dispose() => inner.Dispose();
        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }

    /// <summary>
    /// Holds what PrepareChanges decided about one row until the data save has finished. It keeps
    /// the live EntityEntry, so ToLogEntry sees values assigned by the database, such as a new Id.
    /// </summary>
    private sealed record PendingAudit(EntityEntry<EntityBase> Entry, AuditAction Action, string? Details,
        DateTime Now, int? UserId)
    {
        /// <summary>
        /// When set, the log details are described from the row's values at log time, after the
        /// save, instead of from Details. Added rows use this so that generated values appear in
        /// the log.
        /// </summary>
        public bool DescribeAfterSave { get; init; }

        /// <summary>
        /// All entries of one save share Now and UserId. WorkOrderId links the entry to its order,
        /// so changes to child rows appear in that order's history.
        /// </summary>
        public AuditLogEntry ToLogEntry() => new()
        {
            Timestamp = Now,
            EmployeeId = UserId,
            Action = Action,
            EntityType = AuditFormatter.EntityCaption(Entry.Metadata.ClrType),
            EntityId = Entry.Entity.Id,
            EntityTitle = (Entry.Entity as IHasTitle)?.Title,
            Details = DescribeAfterSave ? AuditFormatter.DescribeValues(Entry) : Details,
            WorkOrderId = WorkOrderOf(Entry),
        };
    }

    /// <summary>
    /// The order of the steps matters. DetectChanges must run before the write guard and the state
    /// switch so that they see current states. Stamps are applied inside the switch, and versions
    /// are bumped only after soft deletes have turned Deleted entries into Modified ones.
    /// </summary>
    private List<PendingAudit> PrepareChanges()
    {
        // This picks up property edits on tracked entities made without EF's notification, so
        // their entries read Modified here.
        ChangeTracker.DetectChanges();

        // This runs before any stamp or state change, so a refused save leaves the tracked entries
        // untouched.
        DemandWritable();

        // Read once, so every row and log entry in this save carries the same timestamp.
        var now = _clock.Now;
        var userId = _currentUser?.EmployeeId;
        var pending = new List<PendingAudit>();

        // ToList snapshots the entries, because changing entry.State below while enumerating the
        // live tracker would break the loop.
        foreach (var entry in ChangeTracker.Entries<EntityBase>().ToList())
        {
            switch (entry.State)
            {
                // New rows get Created stamps and a Create record. Their values are described
                // after the save, and only when audit is on.
                case EntityState.Added:
                    entry.Entity.CreatedAt = now;
                    entry.Entity.CreatedById = userId;
                    pending.Add(new PendingAudit(entry, AuditAction.Create, null, now, userId) { DescribeAfterSave = AuditEnabled });
                    break;

                // A soft-deletable row is never removed. Its state becomes Modified and the delete
                // columns are set. The cast requires every soft-deletable entity to also implement
                // IVersioned, so the version bump flags the deletion to other holders of the row.
                case EntityState.Deleted when entry.Entity is ISoftDeletable:
                    _bump.Add((IVersioned)entry.Entity);
                    // Setting the state to Modified marks every property as modified, so the
                    // UPDATE writes the whole row under the Version check.
                    entry.State = EntityState.Modified;
                    entry.Property(nameof(ISoftDeletable.IsDeleted)).CurrentValue = true;
                    entry.Property(nameof(ISoftDeletable.DeletedAt)).CurrentValue = now;
                    entry.Property(nameof(ISoftDeletable.DeletedById)).CurrentValue = userId;
                    pending.Add(new PendingAudit(entry, AuditAction.Delete, null, now, userId));
                    break;

                case EntityState.Deleted:
                    // Строка, которой нечего прятать: убрать физически
                    // можно, но факт должен остаться в истории — пишем до удаления.
                    pending.Add(new PendingAudit(entry, AuditAction.Delete,
                        AuditEnabled ? AuditFormatter.DescribeValues(entry) : null, now, userId));
                    break;

                // Covers plain edits, and also soft deletes or restores made by setting IsDeleted
                // directly on the entity.
                case EntityState.Modified:
                    var action = AuditAction.Update;

                    // The delete or restore is detected by comparing IsDeleted against its
                    // original value rather than trusting DeletedAt.
                    if (entry.Entity is ISoftDeletable s)
                    {
                        // The original value comes from the tracker snapshot, so it reflects the
                        // database as loaded, not the edited entity.
                        var wasDeleted = (bool)entry.Property(nameof(ISoftDeletable.IsDeleted)).OriginalValue!;
                        // Any change of the deleted flag forces a version bump, even if no other
                        // column changed.
                        if (wasDeleted != s.IsDeleted)
                            _bump.Add((IVersioned)entry.Entity);
                        // Setting IsDeleted from false to true counts as a delete: it is logged as
                        // Delete and gets delete stamps.
                        if (!wasDeleted && s.IsDeleted)
                        {
                            action = AuditAction.Delete;
                            s.DeletedAt = now;
                            s.DeletedById = userId;
                        }
                        else if (wasDeleted && !s.IsDeleted)
                        {
                            // Clearing IsDeleted counts as a restore: it is logged as Restore and
                            // the delete stamps are reset to null.
                            action = AuditAction.Restore;
                            s.DeletedAt = null;
                            s.DeletedById = null;
                        }
                    }

                    // Снимок берем ДО того, как проставить метки правки: иначе
                    // UpdatedAt сам попал бы в список изменений.
                    var details = AuditEnabled && action == AuditAction.Update ? AuditFormatter.DescribeChanges(entry) : null;

                    // With audit on, a plain Update whose DescribeChanges returns null gets no
                    // UpdatedAt/UpdatedById stamp and no log entry. Deletes, restores and every
                    // edit made while audit is off are always stamped.
                    if (!AuditEnabled || action != AuditAction.Update || details != null)
                    {
                        entry.Entity.UpdatedAt = now;
                        entry.Entity.UpdatedById = userId;

                        pending.Add(new PendingAudit(entry, action, details, now, userId));
                    }
                    break;
            }
        }

        // This runs after the switch, so soft-deleted entries are already Modified, and _bump
        // holds everything gathered in this pass together with earlier Touch calls.
        BumpVersions();

        // With audit off, rows are still stamped and versioned, but an empty list makes the caller
        // do one plain base save with no log rows.
        if (!AuditEnabled)
            return new List<PendingAudit>();

        return pending;
    }

    /// <summary>
    /// Throws the guard's refusal text when a signed-in user tries to change any row other than the
    /// exempt kinds (settings, audit log, phone calls and devices, organization, AI jobs). All four
    /// conditions must hold, so AllowedWhenReadOnly, the lack of a user or a null Refusal each let
    /// the save through.
    /// </summary>
    private void DemandWritable()
    {
        // AllowedWhenReadOnly is checked first, so setting it skips the guard entirely.
        if (!AllowedWhenReadOnly
            && _currentUser?.EmployeeId is not null
            && _writeGuard?.Refusal is { } refusal
            && ChangeTracker.Entries().Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
                && e.Entity is not (AppSetting or AuditLogEntry or PhoneCall or PhoneDevice or Organization or AiJob)))
            throw new ServiceException(refusal);
    }

    /// <summary>
    /// Raises Version by one on each tracked versioned row that is Modified with real changes,
    /// listed in _bump, or a Batch. Orders whose works, parts or executors changed are added to
    /// _bump first, so any edit to an order's lines also invalidates stale copies of the order.
    /// </summary>
    private void BumpVersions()
    {
        // ToList snapshots the entries, because Entries() can run DetectChanges.
        foreach (var e in ChangeTracker.Entries().Where(e => e.Entity is WorkOrderWork or WorkOrderPart or WorkOrderExecutor).ToList())
        {
            // A child is skipped unless it was added or deleted, or was modified with real changes
            // according to AuditFormatter.HasChanges.
            if (e.State != EntityState.Added && e.State != EntityState.Deleted && !(e.State == EntityState.Modified && AuditFormatter.HasChanges(e)))
                continue;
            // An executor resolves its order through its work line, which has to be loaded or
            // tracked; otherwise orderId is null and no order is bumped.
            var orderId = WorkOrderOf(e);
            // Only an order already tracked in this context is bumped. If the parent order isn't
            // loaded, its version stays as it is.
            if (orderId is int id && ChangeTracker.Entries<WorkOrder>().FirstOrDefault(o => o.Entity.Id == id) is { } order)
                _bump.Add((IVersioned)order.Entity);
        }

        // Other entry states, such as Added and Deleted, never bump: new rows keep their initial
        // Version, and deleted rows are removed.
        foreach (var e in ChangeTracker.Entries<IVersioned>().ToList())
        {
            // Batches are bumped on any Modified state, even when HasChanges finds nothing, so
            // concurrent changes to batch quantities always collide.
            bool bump = e.State switch
            {
                EntityState.Unchanged => _bump.Contains(e.Entity),
                EntityState.Modified => _bump.Contains(e.Entity) || AuditFormatter.HasChanges(e) || e.Entity is Batch,
                _ => false,
            };

            // Setting the value on an Unchanged entry makes it Modified, so a row that was only
            // touched is still written with its new Version.
            if (bump)
            {
                var version = e.Property(nameof(IVersioned.Version));
                // The new value is built from OriginalValue, not CurrentValue, so a row bumped
                // twice still rises by one. For example, an original of 5 gives UPDATE … SET
                // Version = 6 WHERE Version = 5.
                version.CurrentValue = (int)version.OriginalValue! + 1;
            }
        }
    }

    /// <summary>Заказ, к которому относится строка.</summary>
    private static int? WorkOrderOf(EntityEntry entry) => entry.Entity switch
    {
        WorkOrder o => o.Id,
        WorkOrderWork w => w.WorkOrderId,
        WorkOrderPart p => p.WorkOrderId,
        WorkOrderExecutor x => x.WorkOrderWork?.WorkOrderId
            ?? entry.Context.ChangeTracker.Entries<WorkOrderWork>()
                .FirstOrDefault(w => w.Entity.Id == x.WorkOrderWorkId)?.Entity.WorkOrderId,
        Payment p => p.WorkOrderId,
        Appointment a => a.WorkOrderId,
        _ => null,
    };
}
