/*
 * Starts and stops the WPF desktop program. OnStartup runs the Velopack hooks and takes two named
 * mutexes keyed to the data folder, so only one copy runs. It then sets a fixed Russian culture,
 * configures Serilog, installs crash handlers, builds the dependency-injection container, opens
 * the database, starts background loops and shows the setup and login windows. Startup exits taken
 * after the container exists set _skipExitBackup, so OnExit signs out, stops the phone link and
 * writes an exit backup only after a normal database open. One CancellationTokenSource stops most
 * background loops, and the static Services property hands out the container once it is built.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.ViewModels;
using VelvoRix.App.Views;
using VelvoRix.PhoneLink;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Cloud;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Serilog;
using VelvoRix.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace VelvoRix.App;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current Windows session. OwnDataSuffix appends a
    /// hash, so copies using different data folders get different mutexes and can run side by side.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\VelvoRix.SingleInstance";

    /// <summary>
    /// Знак перезапуска: такой запуск до 15 секунд ждёт, пока закроется прежняя копия программы.
    /// </summary>
    public const string RestartArgument = "--restart";

    /// <summary>Показанное уже сообщение о сбое программы ставит этот знак, чтобы второе не выплыло.</summary>
    private static bool _showingError;
    /// <summary>
    /// Cancelled in OnExit. Its token goes to the daily backup loop, the model server, the morning
    /// summary, search teaching, the search upgrade, error reporting and discovery answering, but
    /// not to the first Yandex upload.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Null until ConfigureServices returns. Services throws while it is null, and OnExit disposes
    /// it only if it was built.
    /// </summary>
    private ServiceProvider? _services;
    private Mutex? _singleInstance;
    /// <summary>
    /// Records whether WaitOne granted ownership. OnExit calls ReleaseMutex only when this is true,
    /// because releasing a mutex the thread does not own throws.
    /// </summary>
    private bool _ownsMutex;

    /// <summary>Та же защита, под прежним именем «AutoService».</summary>
    private Mutex? _legacyInstance;
    /// <summary>
    /// Same ownership rule as _ownsMutex, but for the older program's mutex, and it is checked
    /// separately in OnExit.
    /// </summary>
    private bool _ownsLegacyMutex;
    /// <summary>
    /// Becomes true only after DatabaseInitializer has finished. Until then OnExit does no
    /// sign-out, phone link stop or backup, since none of them could reach the database.
    /// </summary>
    private bool _databaseReady;
    /// <summary>
    /// Set on exits taken before normal work begins: server problems, restarts, version mismatches,
    /// a failed open and a cancelled first run. OnExit then skips all database work at exit.
    /// </summary>
    private bool _skipExitBackup;
    /// <summary>
    /// Set only by ExitForUpdate. OnExit still signs out and stops the phone link but leaves out
    /// the exit backup copy.
    /// </summary>
    private bool _backedUpForUpdate;

    public static bool ForcedExit { get; private set; }

    /// <summary>Закрыть программу с заданным кодом выхода.</summary>
    public static void ExitNow(int code = 0)
    {
        // Set before Shutdown, so the flag is already true by the time OnExit and any handlers
        // run. Nothing in this class resets it.
        ForcedExit = true;
        Current.Shutdown(code);
    }

    /// <summary>
    /// Throws until ConfigureServices has run, so it cannot be used during the mutex, folder,
    /// logging and legacy-database steps of startup.
    /// </summary>
    public static IServiceProvider Services =>
        ((App)Current)._services ?? throw new InvalidOperationException("Services are not ready yet.");

    /// <summary>
    /// As an async void override, exceptions escaping an await are raised on the dispatcher rather
    /// than returned to a caller. That is why each startup stage below catches its own errors and
    /// chooses a dialog and exit code.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Запуски установщика и обновлений Velopack с его знаками он обрабатывает сам и закрывает программу.
        global::Velopack.VelopackApp.Build().Run();

        // Копия с правами администратора только ставит сервер базы по запросу из файла (ServerHost) и закрывается.
        if (e.Args is [ServerHost.SetupArgument, var request])
        {
            // Вне потока окон: RunSetup ждёт свою асинхронную работу, а её продолжения ждали бы этот поток.
            Shutdown(await Task.Run(() => ServerHost.RunSetup(request)));
            return;
        }

        base.OnStartup(e);

        // The Default* properties make thread-pool threads created later format dates and numbers
        // the same way as the window thread.
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        // WPF bindings format with FrameworkElement.Language, which defaults to en-US and ignores
        // CurrentCulture. Without this override, bound dates and numbers would not follow the
        // Russian culture.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

        AppFonts.Register();
        WheelToParent.Register();

        // Created without initial ownership; ownership comes only from the WaitOne below.
        _singleInstance = new Mutex(false, SingleInstanceMutexName + OwnDataSuffix());
        try
        {
            // A normal launch tests the mutex without waiting. A launch carrying RestartArgument,
            // which is what Restart starts, waits up to 15 seconds for the closing copy to release
            // the mutex in its OnExit.
            _ownsMutex = _singleInstance.WaitOne(e.Args.Contains(RestartArgument) ? TimeSpan.FromSeconds(15) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner ended without releasing it. WaitOne has
            // still granted ownership, so startup continues as the single copy.
            _ownsMutex = true;
        }
        // A second copy closes here, before folders, logging or services exist. OnExit then only
        // disposes the unowned mutex.
        if (!_ownsMutex)
        {
            Dialogs.Info("Программа уже запущена.");
            Shutdown();
            return;
        }

        // Прежняя программа «AutoService» не должна работать одновременно с этой.
        _legacyInstance = new Mutex(false, @"Local\AutoService.SingleInstance" + OwnDataSuffix());
        try
        {
            // Same timing rule as the first mutex: zero wait normally, up to 15 seconds on a
            // restart.
            _ownsLegacyMutex = _legacyInstance.WaitOne(e.Args.Contains(RestartArgument) ? TimeSpan.FromSeconds(15) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            _ownsLegacyMutex = true;
        }
        // The first mutex is already owned at this point, and OnExit releases it because
        // _ownsMutex is true.
        if (!_ownsLegacyMutex)
        {
            Dialogs.Info("Открыта прежняя программа «AutoService». Закройте её и запустите АвтоПост снова.");
            Shutdown();
            return;
        }

        var paths = AppPaths.FromEnvironment();

        try
        {
            // Logging is not configured yet, so a failure to create the data folders can only be
            // reported through a dialog.
            paths.EnsureCreated();
        }
        catch (Exception ex)
        {
            Dialogs.Error(
                $"Не удалось создать папку данных {paths.DataDir}:\n{ex.Message}");
            Shutdown(1);
            return;
        }

        // Writes one file per day with the date in its name and keeps at most 30 files, each
        // capped at 1024 * 1024 * 1024 bytes (1 GiB). Sources under Microsoft log only warnings
        // and above.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(Path.Combine(paths.LogsDir, "velvorix-.log"),
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        Log.Information("Starting VelvoRix {Version}, data folder {DataDir}", typeof(App).Assembly.GetName().Version, paths.DataDir);
        // Started right after logging, so the legacy-database and database-open failures below can
        // already be offered for sending.
        ErrorReporting.Start(paths, _stopping.Token);
        UiWatchdog.Start(Dispatcher);
        OffWindowThread.MarkWindowThread();

        // Базу прежней программы переносят только для локальной базы.
        try
        {
            if (!paths.IsServerBase)
            {
                // A non-null result is the path of the copy taken before the move. Null means
                // nothing was moved, and nothing is logged.
                var copy = LegacyData.TakeOverDatabase(paths, DateTime.Now);
                if (copy is not null)
                    Log.Information("The base of the program before the rename moved to {Base}, a copy before the move: {Copy}",
                        paths.DatabasePath, copy);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Taking over the base of the program before the rename failed");
            var text =
                $"Не удалось перенести базу прежней программы ({LegacyData.OldDatabasePath(paths)}).\n\n{ex.Message}\n\n" +
                $"Ничего не удалено. Подробности — в папке {paths.LogsDir}.";
            // Unexpected errors go to the report offer with closing: true, because the program
            // shuts down next. Expected ones only show the text.
            if (ErrorReporting.IsUnexpected(ex)) ErrorReporting.Offer(ex, "startup", text, closing: true);
            else Dialogs.Error(text);
            Shutdown(1);
            return;
        }

        // The global handlers are attached only once logging exists. Failures before this point
        // are handled by the local try blocks above.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // The process may be terminating here, so the error is only logged and held, never
            // shown in a dialog.
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception");
            if (args.ExceptionObject is Exception fatal && ErrorReporting.IsUnexpected(fatal))
                ErrorReporting.Hold(fatal); // отправится позже, когда программа будет точно на ходу
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            // SetObserved marks the exception as handled. This event can be raised on the
            // finalizer thread, so the report dialog is posted to the window thread through the
            // dispatcher.
            args.SetObserved();
            // Предлагают отправить только сбои, которые фоновая работа не обработала сама.
            if (ErrorReporting.IsUnexpectedInBackground(args.Exception))
                Current?.Dispatcher.BeginInvoke(new Action(() => OfferBackgroundReport(args.Exception)));
        };

        _services = ConfigureServices(paths);

        // A non-null problem means the saved server connection could not be read. The database is
        // never opened, and the user either reconnects, which leads to a restart, or closes.
        var problem = paths.ServerProblem;
        if (problem is not null)
        {
            Log.Warning("The connection to the server is not read: {Problem}", problem);
            _skipExitBackup = true;
            ConnectAgainOrClose(problem);
            return;
        }

        // A false result ends OnStartup without calling Shutdown here. Whatever exit follows still
        // skips the exit backup.
        if (!await FirstRun.ApplyAsync(paths))
        {
            _skipExitBackup = true;
            return;
        }

        try
        {
            var session = Services.GetRequiredService<UserSession>();
            // IsOfficePc decides below which role is logged for a server base and whether the
            // phone link and discovery answering start on this PC.
            session.IsOfficePc = await Services.GetRequiredService<SettingsService>().IsOfficePcAsync();
            Infrastructure.Place.Set(session.IsOfficePc);

            if (paths.IsServerBase)
            {
                Log.Information("The base is on a server, this PC is {Role}", session.IsOfficePc ? "клиентский" : "основной");
                // Either check returning false closes the program before DatabaseInitializer runs,
                // so the base is not touched.
                if (!await BaseWatch.WaitAtStartAsync()) { _skipExitBackup = true; Shutdown(); return; }
                if (!await BaseWatch.ConfirmBaseUpdateAsync()) { _skipExitBackup = true; Shutdown(); return; }
            }

            await Services.GetRequiredService<DatabaseInitializer>().InitializeAsync();
            // Set before seeding, yet every catch below also sets _skipExitBackup. A failure after
            // this point therefore still skips the exit work.
            _databaseReady = true;
            await Services.GetRequiredService<DefaultDataSeeder>().SeedAsync();

            await Services.GetRequiredService<ServerTimeService>().SyncAsync();
            await Services.GetRequiredService<LicenseService>().RefreshAsync();

            await ErrorReporting.LearnAsync(Services);

            // The daily copy is awaited once here. The upload of the newest copy then runs
            // unawaited and without the stop token.
            await Services.GetRequiredService<BackupService>().EnsureDailyAsync();
            var yandex = Services.GetRequiredService<YandexBackupService>();
            _ = Task.Run(() => yandex.UploadNewestAsync());
            // Continues the daily copy check every 30 minutes until _stopping is cancelled in
            // OnExit.
            _ = Task.Run(() => KeepDailyBackupAsync(_stopping.Token));
            await AppTheme.LoadAsync(Services.GetRequiredService<SettingsService>());
            PhoneLinkUi.Current = Services.GetRequiredService<PhoneLinkUi>();
            // Only a PC that is not an office PC starts the phone link. The task is not awaited,
            // so StartPhoneLinkAsync logs its own errors.
            if (!session.IsOfficePc)
                _ = StartPhoneLinkAsync();
            // Сервер модели запускают, только когда база на сервере.
            if (paths.IsServerBase)
                _ = Task.Run(() => Services.GetRequiredService<LanguageModelService>().ServeAsync(_stopping.Token));
            // Not awaited; these loops receive the stop token and end when OnExit cancels it.
            _ = Task.Run(() => Services.GetRequiredService<SummaryTextService>().KeepMorningAsync(_stopping.Token));
            _ = Task.Run(() => Services.GetRequiredService<SearchTeacherService>().KeepTeachingAsync(_stopping.Token));
            // The search upgrade catches its own failures except cancellation, logs them at
            // Information level, and startup continues.
            _ = Task.Run(async () =>
            {
                try { await Services.GetRequiredService<SmartSearchService>().UpgradeAsync(_stopping.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Log.Information(ex, "The search model was not brought up to date"); }
            });

            // Discovery answering needs all three conditions: a server base, this PC not marked as
            // an office PC, and a saved connection that LocalServer reports as being on this
            // machine.
            if (paths.IsServerBase && !session.IsOfficePc && App.LocalServer(paths) is { } here)
                await AnswerDiscoveryAsync(here);
        }
        catch (ProgramOutdatedException program)
        {
            // The base requires a newer program, so BaseWatch updates this one and startup stops
            // before the login window.
            Log.Information("The base works with a newer program ({Version}): updating this one", program.BaseVersion);
            _skipExitBackup = true;
            await BaseWatch.UpdateProgramAsync(program.BaseVersion);
            return;
        }
        catch (BaseNewerThanProgramException newer)
        {
            // The message of the exception is passed on to BaseWatch, which drives the update for
            // the newer base.
            Log.Warning("The base was opened by a newer program than {Version}", AppUpdater.CurrentVersion);
            _skipExitBackup = true;
            await BaseWatch.UpdateForNewerBaseAsync(newer.Message);
            return;
        }
        catch (Exception ex) when (paths.IsServerBase && IsNoServer(ex))
        {
            // The filter catches only server bases whose error IsNoServer classifies as
            // connectivity or authentication. Other errors fall through to the generic catch
            // below.
            Log.Error(ex, "The server of the base is not reachable");
            _skipExitBackup = true;
            // With any: true the saved connection is returned even when it is not on this machine.
            // If one exists, ServerTransferService explains the innermost network error against
            // it; otherwise the raw message is shown.
            var here = LocalServer(paths, any: true);
            // Index 0 restarts to retry, 1 opens the connection dialog, and anything else,
            // including a dismissed dialog, exits with code 1.
            switch (Dialogs.Choose(here is null
                ? ex.Message
                : ServerTransferService.Explain(Inner(ex), here), "Повторить", "Подключиться к серверу…", "Закрыть"))
            {
                case 0: Restart(); break;
                case 1: ConnectAgainOrClose(null); break;
                default: Shutdown(1); break;
            }
            return;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Database initialization failed");
            // ServiceException messages are shown as they are; other errors also get the log
            // folder path.
            var detail = ex is ServiceException
                ? ex.Message
                : $"{ex.Message}\n\nПодробности — в папке {paths.LogsDir}";
            var text = "Не удалось открыть базу данных.\n\n" + detail;
            if (ErrorReporting.IsUnexpected(ex)) ErrorReporting.Offer(ex, "startup", text, closing: true);
            else Dialogs.Error(text);
            _skipExitBackup = true;
            Shutdown(1);
            return;
        }

        // From here the base is open and logging is running, so a held startup crash can now be
        // offered for sending.
        ErrorReporting.AskHeld(); // сбой на запуске предлагают отправить теперь, когда база открыта

        // Setup is complete only when an organization record exists and at least one master
        // exists.
        if (!await IsSetUpAsync())
        {
            // ShowDialog returns bool?, so both false and null count as cancelled setup and close
            // the program.
            if (Services.GetRequiredService<SetupWindow>().ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        await LegacyProgram.OfferRemovalAsync(paths, Services.GetRequiredService<SettingsService>());
        ShowLogin();
    }

    /// <summary>
    /// Shared state is registered as singletons: the draft stores, order and summary services, the
    /// updater, PhoneLinkUi and AiSetRows. Windows and page view models are transient, so every
    /// resolve builds a fresh instance.
    /// </summary>
    private static ServiceProvider ConfigureServices(AppPaths paths)
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.ClearProviders().AddSerilog());
        services.AddVelvoRixCore(paths);
        services.AddSingleton(new YandexApp("YANDEX_CLIENT_ID", "YANDEX_CLIENT_SECRET"));
        services.AddPhoneLink(null);
        services.AddSingleton<PhoneLinkUi>();
        services.AddTransient<PhoneSettingsViewModel>();
        services.AddTransient<SetupViewModel>();
        services.AddTransient<SetupWindow>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<MainWindow>();
        services.AddSingleton<AppUpdater>();
        services.AddTransient<UpdateSettingsViewModel>();
        services.AddTransient<SupportViewModel>();
        services.AddTransient<AppearanceSettingsViewModel>();
        services.AddTransient<NormHoursSettingsViewModel>();
        services.AddTransient<PricesSettingsViewModel>();
        services.AddTransient<SalarySettingsViewModel>();
        services.AddTransient<HomePageViewModel>();
        services.AddTransient<SettingsPageViewModel>();
        services.AddTransient<RequisitesSettingsViewModel>();
        services.AddTransient<MarkupViewModel>();
        services.AddSingleton<OrderDraftStore>();
        services.AddSingleton<StockDraftStore>();
        services.AddSingleton<OrderServices>();
        services.AddSingleton<SummaryServices>();
        services.AddTransient<OrdersPageViewModel>();
        services.AddTransient<CalendarPageViewModel>();
        services.AddTransient<ShortagesViewModel>();
        services.AddTransient<ClientsPageViewModel>();
        services.AddTransient<CallsPageViewModel>();
        services.AddTransient<StockPageViewModel>();
        services.AddTransient<ProductsViewModel>();
        services.AddTransient<ReceiptsViewModel>();
        services.AddTransient<WriteOffsViewModel>();
        services.AddTransient<SupplierReturnsViewModel>();
        services.AddTransient<InventoriesViewModel>();
        services.AddTransient<WorkPackagesViewModel>();
        services.AddTransient<MaintenanceItemsViewModel>();
        services.AddTransient<ClientPhrasesViewModel>();
        services.AddTransient<ReferencesPageViewModel>();
        services.AddTransient<EmployeesViewModel>();
        services.AddTransient<PositionsViewModel>();
        services.AddTransient<WorksViewModel>();
        services.AddTransient<SuppliersViewModel>();
        services.AddTransient<CarCatalogViewModel>();
        services.AddTransient<UnitsViewModel>();
        services.AddTransient<ProductGroupsViewModel>();
        services.AddTransient<BackupSettingsViewModel>();
        services.AddTransient<AccountingSettingsViewModel>();
        services.AddTransient<ServerSettingsViewModel>();
        services.AddTransient<LicenseSettingsViewModel>();
        services.AddTransient<AddonsSettingsViewModel>();
        services.AddSingleton<AiSetRows>();
        services.AddTransient<AiSettingsViewModel>();
        services.AddTransient<TireStoragePageViewModel>();
        services.AddTransient<FleetPageViewModel>();
        services.AddTransient<TireSettingsViewModel>();
        services.AddTransient<CleanupViewModel>();
        services.AddTransient<WorkingHoursSettingsViewModel>();
        services.AddTransient<ShiftsPageViewModel>();
        services.AddTransient<PrintSettingsViewModel>();
        services.AddTransient<MoneyPageViewModel>();
        services.AddTransient<SalaryPageViewModel>();
        services.AddTransient<ReportsPageViewModel>();
        services.AddTransient<ExpenseCategoriesViewModel>();
        services.AddTransient<CashAccountsViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddTransient<RecycleBinViewModel>();
        return services.BuildServiceProvider();
    }

    private static async Task StartPhoneLinkAsync()
    {
        try
        {
            // Called unawaited from OnStartup, so errors are only logged here and never reach the
            // dispatcher handler.
            await Services.GetRequiredService<PhoneLinkServer>().StartIfPairedAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The phone link did not start");
        }
    }

    /// <summary>
    /// Both queries always run. The result is true only if the organization is non-null and
    /// AnyMasterAsync returns true.
    /// </summary>
    private static async Task<bool> IsSetUpAsync()
    {
        var organization = await Services.GetRequiredService<OrganizationService>().GetAsync();
        var anyMaster = await Services.GetRequiredService<EmployeeService>().AnyMasterAsync();
        return organization is not null && anyMaster;
    }

    /// <summary>
    /// The delay comes first, so the first check is 30 minutes after start; startup has already run
    /// EnsureDailyAsync once. An upload follows only when EnsureDailyAsync returns a non-null
    /// result. Cancellation during the delay or the upload ends the loop, while other errors are
    /// logged and the loop continues.
    /// </summary>
    private async Task KeepDailyBackupAsync(CancellationToken stop)
    {
        var backups = Services.GetRequiredService<BackupService>();
        var yandex = Services.GetRequiredService<YandexBackupService>();
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(30), stop);
                if (await backups.EnsureDailyAsync() is not null) await yandex.UploadNewestAsync(stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The daily copy was not made");
            }
        }
    }

    private async Task AnswerDiscoveryAsync(ServerConnection here)
    {
        var organization = (await Services.GetRequiredService<OrganizationService>().GetAsync())?.Name;
        // Listens on UDP port 47822 with the stop token, answering with this machine's name, the
        // saved port and database, and the organization name read once before listening starts.
        var answers = ServerDiscovery.Answer(
            () => new FoundServer("", Environment.MachineName, here.Port, here.Database, organization),
            _stopping.Token, Services.GetRequiredService<ILogger<App>>(), 47822);
        // The boolean from Answer is only logged; startup continues whether or not answering
        // started.
        Log.Information("Server discovery {State} on UDP {Port}", answers ? "answers" : "does not answer", 47822);
    }

    public void ShowLogin()
    {
        // A cancelled or failed login closes the program. Otherwise a new MainWindow instance is
        // resolved and becomes Application.MainWindow before it is shown.
        if (Services.GetRequiredService<LoginWindow>().ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
    }

    /// <summary>Предложить подключиться к серверу заново либо закрыть программу.</summary>
    private void ConnectAgainOrClose(string? problem)
    {
        // With a problem text, the user first chooses between connecting and closing. A null
        // problem, passed from the retry dialog, opens the connection dialog directly.
        if (problem is not null &&
            Dialogs.Choose(problem + "\n\nБез подключения к серверу программа не откроется.",
                "Подключиться к серверу…", "Закрыть") != 0)
        {
            Shutdown(1);
            return;
        }

        var viewModel = new ServerConnectViewModel(Services.GetRequiredService<AppPaths>(),
            Services.GetRequiredService<SettingsService>());
        // A saved connection restarts the program so startup reads the new settings. Cancelling
        // exits with code 1.
        if (EditDialog.Open(viewModel)) Restart();
        else Shutdown(1);
    }

    private static ServerConnection? LocalServer(AppPaths paths, bool any = false)
    {
        try
        {
            var connection = ServerConnection.Load(paths.DataDir);
            // Without any, only a connection whose IsHere is true is returned. A ServiceException
            // while loading counts as having no connection.
            return connection is not null && (any || connection.IsHere) ? connection : null;
        }
        catch (ServiceException)
        {
            return null;
        }
    }

    /// <summary>
    /// These are PostgreSQL SQLSTATE codes for an invalid password (28P01), invalid authorization
    /// (28000), an unknown database (3D000), a server not accepting connections yet (57P03) and any
    /// class 08 connection error. PostgresException derives from NpgsqlException, so its arm must
    /// come first; any other Npgsql, socket or timeout error counts as no server.
    /// </summary>
    private static bool IsNoServer(Exception ex) => Inner(ex) switch
    {
        PostgresException postgres => postgres.SqlState is "28P01" or "28000" or "3D000" or "57P03"
                                      || postgres.SqlState.StartsWith("08"),
        NpgsqlException or SocketException or TimeoutException => true,
        _ => false,
    };

    private static bool IsServerBase()
    {
        try
        {
            // Services throws before the container is built, so this returns false instead of
            // throwing when called from the UI handler early in startup.
            return Services.GetService<AppPaths>()?.IsServerBase ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Exception Inner(Exception ex)
    {
        // Walks the InnerException chain and returns the first network-type exception. For
        // example, an InvalidOperationException wrapping a SocketException yields the
        // SocketException; with none in the chain, the original is returned.
        for (var current = ex; current is not null; current = current.InnerException)
            if (current is NpgsqlException or SocketException or TimeoutException)
                return current;
        return ex;
    }

    /// <summary>Перезапустить программу; копию базы на выходе не делают.</summary>
    public void Restart()
    {
        // Set before Shutdown so OnExit does no database work. The new process gets
        // RestartArgument and waits on both mutexes until this one releases them at the end of
        // OnExit. If ProcessPath is null, the program only closes.
        _skipExitBackup = true;
        var path = Environment.ProcessPath;
        if (path is not null)
            Process.Start(new ProcessStartInfo(path, RestartArgument) { UseShellExecute = false });
        Shutdown();
    }

    /// <summary>Закрыть программу для обновления: копию базы на выходе не делают.</summary>
    public void ExitForUpdate()
    {
        // OnExit still signs out and stops the phone link because _skipExitBackup stays false;
        // only the backup copy is skipped.
        _backedUpForUpdate = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_services is not null && _databaseReady && !_skipExitBackup)
        {
            try
            {
                // OnExit cannot be async, so the exit work runs on the thread pool and is blocked
                // on with GetResult. Awaiting on the window thread would leave continuations
                // waiting for the thread that is blocked.
                Task.Run(async () =>
                {
                    await Services.GetRequiredService<AuthService>().SignOutAsync();
                    await Services.GetRequiredService<PhoneLinkServer>().StopAsync();
                    if (!_backedUpForUpdate)
                    {
                        var backups = Services.GetRequiredService<BackupService>();
                        // The exit backup is written only when CanCopy allows it; otherwise
                        // nothing is copied.
                        if (backups.CanCopy)
                            await backups.CreateAsync(BackupKind.Exit);
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exit backup failed");
            }
        }

        // Background loops are cancelled, services disposed and the log flushed before the mutexes
        // are released. A restarting copy waiting on them therefore starts only after this one has
        // finished with the data.
        _stopping.Cancel();
        UiWatchdog.Stop();
        _services?.Dispose();
        Log.Information("VelvoRix stopped");
        Log.CloseAndFlush();
        if (_ownsMutex)
            _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        if (_ownsLegacyMutex)
            _legacyInstance?.ReleaseMutex();
        _legacyInstance?.Dispose();
        base.OnExit(e);
    }

    private static void OfferBackgroundReport(Exception error)
    {
        // A re-entry guard: report dialogs pump messages, so while one is open, further background
        // reports are dropped rather than queued.
        if (_showingError) return;
        _showingError = true;
        try
        {
            ErrorReporting.Offer(error, "background",
                "В фоновой работе программы произошла ошибка:\n" + error.GetBaseException().Message +
                "\n\nРабота программы не прервана. Подробности записаны в журнал программы.", closing: false);
        }
        finally
        {
            _showingError = false;
        }
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled stops WPF from terminating the process; whether to close
        // is decided below.
        e.Handled = true;
        // ServiceException is shown as a plain warning and is not logged as an error.
        if (e.Exception is not ServiceException)
            Log.Error(e.Exception, "Unhandled UI exception");
        if (_showingError) return;
        _showingError = true;
        try
        {
            // Checks run in order: service messages, concurrent-change (serialization) failures,
            // lost server connection on a server base, then a report offer for everything else.
            if (e.Exception is ServiceException service)
                Dialogs.Warning(service.Message);
            else if (AppDbContext.IsSerializationFailure(e.Exception))
                Dialogs.Warning("Эти же данные в этот момент меняли на другом компьютере. Ничего не сохранено — повторите действие.");
            else if (IsServerBase() && IsNoServer(e.Exception))
                Dialogs.Warning("Нет связи с сервером базы — основным компьютером. Проверьте, что он включён и в сети.\n\n" +
                                "Последнее действие могло не сохраниться — когда связь вернётся, проверьте и при необходимости повторите.");
            else
                ErrorReporting.Offer(e.Exception, "ui",
                    "Произошла ошибка:\n" + e.Exception.Message + "\n\nПодробности записаны в журнал программы.", closing: false);
        }
        finally
        {
            _showingError = false;
        }

        // If the error left no visible window, the program would keep running with nothing on
        // screen, so it closes with code 1.
        if (!Current.Windows.OfType<Window>().Any(w => w.IsVisible))
            Current.Shutdown(1);
    }

    /// <summary>Своя папка данных — свой мьютекс: к имени добавляют хеш пути из VELVORIX_DATA.</summary>
    private static string OwnDataSuffix()
    {
        // For example, when VELVORIX_DATA is set, the suffix is a dot plus the first 16 hex
        // characters of SHA-256 of the upper-cased path. Paths differing only in letter case
        // therefore share a mutex. Unset or empty gives no suffix, and the plain mutex name is
        // used.
        var anchor = Environment.GetEnvironmentVariable("VELVORIX_DATA");
        return anchor is { Length: > 0 }
            ? "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(anchor.ToUpperInvariant()))).Substring(0, 16)
            : "";
    }
}
