/*
 * Registers the application's core services in the dependency injection container. Almost all of
 * them are singletons, so each resolves to one shared instance per root provider. Interfaces
 * registered through a factory that resolves a concrete type share that type's single instance and
 * its state. The database context factory picks PostgreSQL when the paths object carries a server
 * connection string and SQLite otherwise. Supplier clients are registered several times under two
 * interfaces, so resolving an IEnumerable of either interface yields every supplier, including one
 * client per ABCP site.
 */
using VelvoRix.Data;
using VelvoRix.Data.Postgres;
using VelvoRix.Licensing;
using VelvoRix.Services.Accounting;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Cloud;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Import;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Maintenance;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Photos;
using VelvoRix.Services.Printing;
using VelvoRix.Services.Reports;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using VelvoRix.Services.Support;
using VelvoRix.Services.Tires;
using VelvoRix.Services.Updates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace VelvoRix.Services;

/// <summary>Регистрация сервисов ядра.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so calls can be chained. Order matters only for service types
    /// registered more than once: a single resolve gets the last registration, while IEnumerable
    /// resolves all of them in registration order.
    /// </summary>
    public static IServiceCollection AddVelvoRixCore(this IServiceCollection services, AppPaths paths)
    {
        // The same paths object is also captured directly by the DbContext options lambda below,
        // so the factory reads paths.Server and paths.ConnectionString from this instance.
        services.AddSingleton(paths);

        services.AddSingleton<ServerClock>();
        // Forwarding through the factory makes IClock and ServerClock resolve to one object.
        // AddSingleton<IClock, ServerClock> would instead create a second, separate clock.
        services.AddSingleton<IClock>(p => p.GetRequiredService<ServerClock>());
        services.AddSingleton<ServerTimeService>();

        services.AddSingleton<UserSession>();
        // Same forwarding pattern, so code that asks for ICurrentUser sees the state held by the
        // single UserSession.
        services.AddSingleton<ICurrentUser>(sp => sp.GetRequiredService<UserSession>());

        // The options lambda runs when options are built, not now. That is why it can resolve
        // ThisPc even though ThisPc is registered further down.
        services.AddDbContextFactory<AppDbContext>((provider, options) =>
        {
            // A non-null Server value selects PostgreSQL; null falls back to the SQLite connection
            // string.
            var conn = paths.Server;
            if (conn is not null)
            {
                // The builder parses the server string and overrides only ApplicationName, which
                // PostgreSQL reports per session. Its value comes from this PC's name, and the
                // string is then rebuilt with ToString.
                options.UsePostgres(new NpgsqlConnectionStringBuilder(conn)
                {
                    ApplicationName = BaseStateService.ApplicationName(provider.GetRequiredService<ThisPc>().Name),
                }.ToString());
            }
            else
            {
                options.UseSqlite(paths.ConnectionString);
            }
            // Interceptors are added on both branches, so PostgreSQL and SQLite contexts get the
            // same ones.
            options.AddInterceptors(OffWindowThread.Interceptors);
        });
        // Built eagerly while this method runs, so the machine name and PcCode.OfThisComputer()
        // are computed once here. Instances passed in directly like this are not disposed by the
        // container.
        services.AddSingleton(new ThisPc(Environment.MachineName, PcCode.OfThisComputer()));
        services.AddSingleton<LeaseService>();
        services.AddSingleton<Licensing.LicenseGate>();
        // IWriteGuard resolves to the same LicenseGate instance that is registered above.
        services.AddSingleton<IWriteGuard>(sp => sp.GetRequiredService<Licensing.LicenseGate>());
        services.AddSingleton<ILicenseMarks, RegistryLicenseMarks>();
        services.AddSingleton<RealDate>();
        services.AddSingleton<Licensing.LicenseService>();
        services.AddSingleton<BaseCleaner>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<CheckInService>();
        // Created through a factory, so the container owns the instance and disposes it if it is
        // disposable.
        services.AddSingleton(_ => new SupportChatClient());
        services.AddSingleton<SupportChatService>();

        services.AddSingleton<AuditService>();
        services.AddSingleton<GrantService>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<EmployeeService>();
        services.AddSingleton<OrganizationService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton(new YandexApp("", ""));
        // OAuth gets its own HttpClient with a 30-second timeout, created once because the service
        // is a singleton. It shares the IClock, which is the single ServerClock.
        services.AddSingleton(p => new YandexOAuth(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            p.GetRequiredService<YandexApp>(),
            p.GetRequiredService<IClock>()));
        // A separate HttpClient with a 30-minute timeout, so long disk transfers are not cut off
        // at the 30-second limit used for OAuth.
        services.AddSingleton(_ => new YandexDiskClient(
            new HttpClient { Timeout = TimeSpan.FromMinutes(30) }));
        services.AddSingleton<YandexBackupService>();
        services.AddSingleton<RecycleBinService>();
        services.AddSingleton<BaseStateService>();
        services.AddSingleton<ServerTransferService>();
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<DefaultDataSeeder>();
        services.AddSingleton<PositionService>();
        services.AddSingleton<WorkCatalogService>();
        services.AddSingleton<NormHoursService>();
        services.AddSingleton<WorkNormsImportService>();
        services.AddSingleton<SupplierService>();
        services.AddSingleton<CarCatalogService>();
        services.AddSingleton<MarkupService>();
        services.AddSingleton<ClientService>();
        services.AddSingleton<CarService>();
        services.AddSingleton<MaintenanceService>();
        services.AddSingleton<CarHistoryService>();
        services.AddSingleton<PcCheckService>();
        // Receives the AppPaths instance registered at the top of this method.
        services.AddSingleton(sp => new AiModelStore(sp.GetRequiredService<AppPaths>()));
        services.AddSingleton<SpeechService>();
        // Speech recognition is exposed through the interface but stays a single SpeechService
        // instance.
        services.AddSingleton<ISpeechRecognizer>(sp => sp.GetRequiredService<SpeechService>());
        services.AddSingleton<SmartSearchService>();
        services.AddSingleton<ClientPhraseService>();
        services.AddSingleton<GpuService>();
        services.AddSingleton<LlmHost>();
        // ILlmEngine and LlmHost resolve to the same host object.
        services.AddSingleton<ILlmEngine>(sp => sp.GetRequiredService<LlmHost>());
        services.AddSingleton<LanguageModelService>();
        services.AddSingleton<ShiftNotesService>();
        services.AddSingleton<AiPromptService>();
        services.AddSingleton<SearchTeacherService>();
        services.AddSingleton<VoiceBookingService>();
        services.AddSingleton<VoiceOrderService>();
        services.AddSingleton<SummaryTextService>();
        services.AddSingleton<AutoDealerImportService>();
        services.AddSingleton<TableImportService>();
        services.AddSingleton<ProductService>();
        services.AddSingleton<ReceiptService>();
        services.AddSingleton<WriteOffService>();
        services.AddSingleton<SupplierReturnService>();
        services.AddSingleton<InventoryService>();
        services.AddSingleton<WorkPackageService>();
        services.AddSingleton<WorkOrderService>();
        services.AddSingleton<ShiftBriefService>();
        services.AddSingleton<TireStorageService>();
        services.AddSingleton<TireSupplierService>();
        services.AddSingleton<FleetRules>();
        services.AddSingleton<FleetService>();
        services.AddSingleton<FleetDocumentService>();
        services.AddSingleton<OrderPhotoService>();
        services.AddSingleton<IMaxBotFactory, MaxBotFactory>();
        services.AddSingleton<ClientMessageService>();
        services.AddSingleton<MessengerHost>();
        services.AddSingleton<IKkmServer>(_ => new KkmServerHttp(null));
        services.AddSingleton<KktService>();
        services.AddSingleton<PaymentService>();
        services.AddSingleton<AppointmentService>();
        services.AddSingleton<WorkingHoursService>();
        services.AddSingleton<MoneyService>();
        services.AddSingleton<ShiftService>();
        services.AddSingleton<CashShiftService>();
        services.AddSingleton<CashDifferenceService>();
        services.AddSingleton<SalaryService>();
        services.AddSingleton<SalaryPeriodsService>();
        services.AddSingleton<OrderNumberService>();
        services.AddSingleton<PostOrderService>();
        services.AddSingleton<CallLogService>();
        services.AddSingleton<PrintSettingsService>();
        services.AddSingleton<WorkOrderPrintService>();
        services.AddSingleton<TireStoragePrintService>();
        services.AddSingleton<ClosingDocumentService>();
        services.AddSingleton<AccountingExportService>();
        services.AddSingleton<ShiftSchedulePrintService>();
        services.AddSingleton<SalaryStatementPrintService>();
        services.AddSingleton<ReportService>();
        // One SupplierHttp is shared by every supplier client that depends on it, including each
        // AbcpClient created in the loop below.
        services.AddSingleton(_ => new SupplierHttp());
        services.AddSingleton<RosskoClient>();
        // Each client is registered as its concrete type and then forwarded to
        // ISupplierOrdersClient. IEnumerable<ISupplierOrdersClient> therefore returns these nine
        // plus the ABCP clients.
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<RosskoClient>());
        services.AddSingleton<AutoEuroClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<AutoEuroClient>());
        services.AddSingleton<ArmtekClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<ArmtekClient>());
        services.AddSingleton<AutotradeClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<AutotradeClient>());
        services.AddSingleton<ForumAutoClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<ForumAutoClient>());
        services.AddSingleton<ShateMClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<ShateMClient>());
        services.AddSingleton<AutopiterClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<AutopiterClient>());
        services.AddSingleton<IxoraClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<IxoraClient>());
        services.AddSingleton<FourTochkiClient>();
        services.AddSingleton<ISupplierOrdersClient>(p => p.GetRequiredService<FourTochkiClient>());
        // These forward to the same concrete singletons, so one supplier client serves both
        // ISupplierOrdersClient and ISupplierOrderingClient.
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<RosskoClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<AutoEuroClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<ArmtekClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<AutotradeClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<ForumAutoClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<ShateMClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<AutopiterClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<IxoraClient>());
        services.AddSingleton<ISupplierOrderingClient>(p => p.GetRequiredService<FourTochkiClient>());
        // Each site in AbcpSite.All adds one entry under each of the two interfaces.
        foreach (AbcpSite site in AbcpSite.All)
        {
            // Declared inside the loop body, so every iteration has its own variable. Both lambdas
            // for a site capture it: whichever is resolved first creates the AbcpClient, and the
            // other reuses it. The result is one client per site under both interfaces.
            AbcpClient? client = null;
            services.AddSingleton<ISupplierOrdersClient>(
                p => client ??= new AbcpClient(p.GetRequiredService<SupplierHttp>(), site));
            services.AddSingleton<ISupplierOrderingClient>(
                p => client ??= new AbcpClient(p.GetRequiredService<SupplierHttp>(), site));
        }

        // On other operating systems no ISecretProtector is registered by this method.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        services.AddSingleton<SupplierApiService>();
        services.AddSingleton<SupplierOrderingService>();
        services.AddSingleton<CheaperReorderService>();
        services.AddSingleton<SupplierTrackingService>();
        services.AddSingleton<ReorderService>();

        // Open generic registration: each closed NamedReferenceService<T> gets its own singleton
        // per type argument T.
        services.AddSingleton(typeof(NamedReferenceService<>));

        // The same collection is returned so callers can keep chaining registrations.
        return services;
    }
}
