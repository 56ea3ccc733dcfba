using System.IO;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.App.Services;
using ZalneRel.App.Services.Licensing;
using ZalneRel.App.Views.Pages;
using ZalneRel.App.Views.Windows;
using ZalneRel.Application.Interfaces;
using ZalneRel.Application.Services;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Infrastructure.Services;

namespace ZalneRel.App;

public partial class App : System.Windows.Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// async void is required by the override; exceptions after the first await are caught by the
    /// outer try/catch, so every failure path ends in a message box and Shutdown(-1).
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Until the main window exists, closing the splash or activation dialog must not end the
        // app, so shutdown is explicit here and switched to OnMainWindowClose only after the main
        // window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        LocalizationService.Apply(LocalizationService.LoadSaved());

        // Safety net: if client.config is missing or invalid, refuse to run
        // rather than failing later on the missing HMAC secret.
        if (HmacUtil.TryGetSecret() is null)
        {
            var clientConfigPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZalneRel", "client.config");
            System.Windows.MessageBox.Show(
                "Configurazione licenza mancante.\n\n" +
                $"Il file {clientConfigPath} non è presente o non è valido.\n\n" +
                "Soluzione: disinstallare ZalneRel e reinstallarlo con click destro → " +
                "\"Esegui come amministratore\" sull'installer. Senza permessi di " +
                "amministratore l'installer non riesce a configurare la chiave di " +
                "autenticazione.",
                "ZalneRel — Installazione incompleta",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }

        SplashScreenWindow? splash = null;
        try
        {
            splash = new SplashScreenWindow();
            splash.SetStage("Initializing modules...", "Preparing startup sequence and application shell.");
            splash.Show();
            splash.UpdateLayout();
            // An empty Render-priority invoke drains pending layout and render work so the splash
            // is painted before the synchronous database work below blocks the UI thread.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            var services = new ServiceCollection();
            ConfigureServices(services);
            App.Services = services.BuildServiceProvider();

            splash.SetStage("Preparing databases...", "Ensuring compatibility database and current datastore are ready.");
            EnsureLegacyDatabaseCreatedAndSeeded();
            if (!EnsureNewDatabaseMigrated())
                return;

            splash.SetStage("Checking license...", "Validating local profile and contacting the license server.");
            var licenseStore = Services.GetRequiredService<LicenseProfileStore>();
            var licenseKeyService = Services.GetRequiredService<LicenseKeyService>();
            var profile = licenseStore.Load();

            var needsActivation = true;
            if (profile.IsActivated && !string.IsNullOrWhiteSpace(profile.LicenseCode))
            {
                try
                {
                    // A stored activation is only trusted after ValidateAsync succeeds; any
                    // exception is logged and treated as invalid, which sends the user through
                    // activation.
                    needsActivation = !await licenseKeyService.ValidateAsync();
                }
                catch (Exception licEx) { ClientLogService.Write($"License error: {licEx}"); needsActivation = true; }
            }

            if (needsActivation)
            {
                // The splash is closed before the activation dialog so the modal dialog is not
                // hidden behind it, and a fresh splash is created afterwards.
                splash.Close();
                splash = null;

                var activation = Services.GetRequiredService<LicenseActivationWindow>();
                activation.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                var activated = activation.ShowDialog();
                if (activated != true)
                {
                    System.Windows.MessageBox.Show(
                        LocalizationService.Get("Err_LicenseRequired"),
                        LocalizationService.Get("Err_LicenseRequiredTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown(-1);
                    return;
                }

                // A dialog result of true is not enough; the licence is validated again and
                // startup stops if it does not confirm.
                var confirmed = await licenseKeyService.ValidateAsync();
                if (!confirmed)
                {
                    System.Windows.MessageBox.Show(
                        LocalizationService.Get("Err_ActivationNotConfirmed"),
                        LocalizationService.Get("Err_ActivationFailedTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(-1);
                    return;
                }

                // Activation saved a new profile; the copy loaded above is stale.
                profile = licenseStore.Load();

                splash = new SplashScreenWindow();
                splash.SetStage("Loading main interface...", "Resolving the main window and finalizing the desktop shell.");
                splash.Show();
                splash.UpdateLayout();
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }

            // ── Cloud sync: fetch pending API changes before main window opens ───
            try
            {
                var cloudSync = Services.GetRequiredService<CloudSyncService>();
                var fingerprint = Services.GetRequiredService<MachineFingerprintService>();
                // An empty Organization falls back to a fixed organization name for the change
                // query.
                var licOrg = string.IsNullOrWhiteSpace(profile.Organization) ? "GALMEVIK" : profile.Organization;
                // The since timestamp falls back from the last sync check, to activation time, to
                // seven days ago, so a first run still asks for a bounded window of changes.
                var lastCheck = profile.LastSyncCheckAtUtc
                                ?? profile.ActivatedAtUtc
                                ?? DateTime.UtcNow.AddDays(-7);

                string? machineId = null;
                // The machine id is optional for the change query; a failure to compute it leaves
                // it null rather than aborting sync.
                try { machineId = fingerprint.GetMachineId(); } catch { }

                var changes = await cloudSync.GetChangesAsync(
                    organization: licOrg,
                    sinceUtc: lastCheck,
                    licenseKey: profile.LicenseCode,
                    machineFingerprint: machineId);

                if (changes.Count > 0)
                {
                    var syncWindow = new SyncChangesWindow(changes)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    syncWindow.ShowDialog();
                }

                // The sync timestamp is saved only when the query succeeded; on any exception it
                // stays unchanged and the same window is asked for next startup.
                profile.LastSyncCheckAtUtc = DateTime.UtcNow;
                licenseStore.Save(profile);
            }
            catch (Exception ex) { try { ClientLogService.Write($"[WARN] CloudSync startup: {ex.GetType().Name} {ex.Message}"); } catch { } }

            // ── Show main window ─────────────────────────────────────────
            var main = Services.GetRequiredService<MainWindow>();
            // MainWindow is assigned before the splash closes so that OnMainWindowClose refers to
            // this window and not to the splash.
            MainWindow = main;
            splash?.Close();
            splash = null;

            main.Show();
            main.Activate();
            // From here closing the main window ends the process.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Check for updates after the main window is open — silent if no new version
            StartUpdateCheck();
            StartLicenseWatchdog();
        }
        catch (Exception ex)
        {
            try { splash?.Close(); } catch { }
            System.Windows.MessageBox.Show(ex.ToString(), "ZalneRel startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Failures to start the watchdog are only logged; the app keeps running without licence
    /// monitoring.
    /// </summary>
    private void StartLicenseWatchdog()
    {
        try
        {
            var watchdog = Services.GetRequiredService<LicenseWatchdogService>();
            // The event may be raised off the UI thread, so the dialog is shown through the
            // dispatcher and blocks that caller until the user answers.
            watchdog.LicenseInvalidated += (_, args) =>
            {
                // Marshal on UI thread
                Current.Dispatcher.Invoke(() =>
                {
                    var window = new LicenseInvalidatedWindow(args.Reason)
                    {
                        Owner = Current.MainWindow
                    };
                    window.ShowDialog();

                    if (window.Reactivated)
                    {
                        // Controlla nuovamente dopo riattivazione
                        watchdog.Reset();
                    }
                    else
                    {
                        // Exit code -2 distinguishes a licence revoked while running from the -1
                        // used for startup failures.
                        Shutdown(-2);
                    }
                });
            };
            watchdog.Start();
        }
        catch (Exception ex)
        {
            ClientLogService.Write($"Watchdog start error: {ex}");
        }
    }

    private void StartUpdateCheck()
    {
        // Runs on the thread pool so the network check never delays the UI; the result is
        // fire-and-forget and all errors are logged only.
        _ = Task.Run(async () =>
        {
            try
            {
                var updateService = Services.GetRequiredService<UpdateService>();
                var update = await updateService.CheckForUpdatesAsync();
                // Null means no newer version, so nothing is shown.
                if (update is null) return;

                Current.Dispatcher.Invoke(() =>
                {
                    var window = new Views.Windows.UpdateAvailableWindow(update)
                    {
                        Owner = Current.MainWindow,
                    };
                    window.ShowDialog();
                });
            }
            catch (Exception ex) { try { ClientLogService.Write($"[ERROR] StartUpdateCheck: {ex.GetType().Name} {ex.Message}"); } catch { } }
        });
    }


    /// <summary>
    /// Two SQLite files are used: the legacy one from DatabasePaths and zalnerel_v2.db under
    /// LocalApplicationData, each with its own context type.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        // Legacy DB (WPF v1 — WeekEntries, Instructors e &co.)
        var legacyConnection = DatabasePaths.ConnectionString;

        // New DB v2 (NWay scheduler engine)
        var newDbDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRel");
        var newDbPath = Path.Combine(newDbDir, "zalnerel_v2.db");
        var newConnection = $"Data Source={newDbPath}";

        // Scoped DbContext for each connection.
        services.AddDbContext<ZalneRelDbContext>(options => options.UseSqlite(legacyConnection), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        // The singleton factory shares the legacy connection string with the scoped context, for
        // consumers that need contexts outside a scope.
        services.AddDbContextFactory<ZalneRelDbContext>(
            options => options.UseSqlite(legacyConnection),
            ServiceLifetime.Singleton);

        services.AddDbContext<Infrastructure.ZalneRelDbContext>(
            options => options.UseSqlite(newConnection), ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Core services
        services.AddScoped<ICourseSetupService, CourseSetupService>();
        services.AddScoped<ITimetableLostTimeService, TimetableLostTimeService>();
        services.AddScoped<ISystemStatusService, SystemStatusService>();
        services.AddScoped<IDatabaseMaintenanceService, DatabaseMaintenanceService>();
        // v2 services (migration-safe)
        services.AddScoped<IOperationsService, OperationsService>();
        services.AddScoped<ScheduleReflowService>();
        services.AddScoped<AuditLogger>();
        services.AddScoped<ConflictDetectionService>();

        // HttpClient for cloud sync
        services.AddHttpClient("cloudsync", c => c.Timeout = TimeSpan.FromSeconds(30));
        // The licence server gets a short timeout because startup validation waits on it while the
        // splash is shown.
        services.AddHttpClient("licenseserver", c => c.Timeout = TimeSpan.FromSeconds(8));

        // App services (singletons)
        services.AddSingleton<OperatorProfileStore>();
        services.AddSingleton<LicenseProfileStore>();
        services.AddSingleton<TrialProfileStore>();
        services.AddSingleton<ConflictPolicyStore>();
        services.AddSingleton<CloudSyncService>();
        services.AddSingleton<TimetableGenerationService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<MachineFingerprintService>();
        services.AddSingleton<LicenseServerClient>();
        services.AddSingleton<LicenseKeyService>();
        services.AddSingleton<OfflineLicenseVerifier>();
        services.AddSingleton<LicenseWatchdogService>();

        // Pages (transient — new instance per navigation)
        services.AddTransient<DashboardPage>();
        services.AddTransient<CourseSetupPage>();
        services.AddTransient<LessonsPage>();
        services.AddTransient<InstructorsPage>();
        services.AddTransient<RoomsPage>();
        services.AddTransient<OperationsPage>();
        services.AddTransient<WeeklyTimetablePage>();
        services.AddTransient<LostTimePage>();
        services.AddTransient<PdfExportPage>();
        services.AddTransient<CourseWizardPage>();
        services.AddTransient<CalendarPage>();
        services.AddTransient<LessonsTablePage>();
        services.AddTransient<QuestionnairesPage>();

        // Questionnaire services
        services.AddSingleton<ZalneRel.App.Services.Questionnaires.QuestionnaireGeneratorService>();

        // Windows
        services.AddTransient<LicenseActivationWindow>();
        services.AddTransient<SplashScreenWindow>();
        services.AddTransient<UpdateAvailableWindow>();
        services.AddTransient<MainWindow>();
    }

    /// <summary>
    /// Order matters: EnsureCreated builds the EF-modelled tables first, the v2 DDL then alters
    /// ScheduleEntries and CourseInstances, and seeding runs last against the full schema.
    /// </summary>
    private static void EnsureLegacyDatabaseCreatedAndSeeded()
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
        db.Database.EnsureCreated();
        ApplySchedulerV2Schema(db);
        LegacyDatabaseSeeder.Seed(db);
    }

    /// <summary>
    /// Bootstraps the v2 (NWay-capable) schema in this same SQLite file using plain
    /// <c>CREATE TABLE IF NOT EXISTS</c> DDL — no EF Migrations, so the project's
    /// <c>InitialCreate</c> baseline is left untouched (decisione utente: no nuove
    /// migration per i update, zero rischio).
    ///
    /// The 7 brand-new tables (Subjects, ClassGroups, NonCoursePeriods, CourseInstructors,
    /// QuestionTemplates, QuestionnaireSessions, QuestionnaireVariants) are not modelled
    /// by the EF context but ARE required by the NWayProvider and Questionnaires pages.
    /// The 6 new columns are added via <c>ALTER TABLE ... ADD COLUMN</c> wrapped in a
    /// try/catch so the operation is a silent no-op when the column is already there.
    ///
    /// A <c>_schema_version</c> sentinel table marks the v2 schema as applied so the
    /// (cheap) check runs only once per DB.
    /// </summary>
    private static void ApplySchedulerV2Schema(ZalneRelDbContext db)
    {
        // A failure here is only logged; the read below then fails too and the full DDL path runs.
        try
        {
            // _schema_version sentinel — created outside the transaction so the CREATE TABLE
            // is visible across connections for the read check below.
            db.Database.ExecuteSqlRaw(
                "CREATE TABLE IF NOT EXISTS _schema_version (Version TEXT PRIMARY KEY, AppliedAtUtc TEXT NOT NULL)");
        }
        catch (Exception ex)
        {
            ClientLogService.Write($"v2 schema bootstrap: could not create _schema_version sentinel: {ex.Message}");
        }

        try
        {
            // Fast path: if the sentinel already records the requested version, nothing to do.
            var seen = db.Database.SqlQueryRaw<string>(
                "SELECT Version FROM _schema_version WHERE Version = {0}",
                "2.1.0").ToList();

            // Any row for version 2.1.0 skips all DDL, so changing the statements below requires a
            // new version string or existing databases will never receive them.
            if (seen.Count > 0)
                return;
        }
        catch (Exception ex)
        {
            // The sentinel table might not exist yet on the very first run — fall through to
            // the CREATE TABLE path below; the INSERT OR REPLACE will create the row.
            ClientLogService.Write($"v2 schema bootstrap: sentinel read failed (continuing): {ex.Message}");
        }

        // Statements are intentionally split so executing them one-by-one gives a clear
        // failure point if any DDL fails.
        var createStatements = new[]
        {
            "CREATE TABLE IF NOT EXISTS Subjects (SubjectId TEXT PRIMARY KEY, Name TEXT NOT NULL, ShortCode TEXT NOT NULL, ColorHex TEXT NOT NULL, Notes TEXT NOT NULL, IsActive INTEGER NOT NULL DEFAULT 1)",
            "CREATE TABLE IF NOT EXISTS ClassGroups (ClassGroupId TEXT PRIMARY KEY, CourseInstanceId TEXT NOT NULL, Name TEXT NOT NULL, OrderIndex INTEGER NOT NULL, StudentCount INTEGER NOT NULL, DailySlotsJson TEXT NOT NULL)",
            "CREATE TABLE IF NOT EXISTS NonCoursePeriods (NonCoursePeriodId TEXT PRIMARY KEY, CourseInstanceId TEXT NOT NULL, FromDate TEXT NOT NULL, ToDate TEXT NOT NULL, Reason TEXT NOT NULL, ColorHex TEXT NOT NULL)",
            "CREATE TABLE IF NOT EXISTS CourseInstructors (CourseInstanceId TEXT NOT NULL, InstructorId TEXT NOT NULL, PRIMARY KEY (CourseInstanceId, InstructorId))",
            "CREATE TABLE IF NOT EXISTS QuestionTemplates (QuestionTemplateId TEXT PRIMARY KEY, SubjectId TEXT NOT NULL, InstructorId TEXT NULL, Text TEXT NOT NULL, OptionsJson TEXT NOT NULL, IsActive INTEGER NOT NULL DEFAULT 1, CreatedAtUtc TEXT NOT NULL)",
            "CREATE TABLE IF NOT EXISTS QuestionnaireSessions (QuestionnaireSessionId TEXT PRIMARY KEY, CourseInstanceId TEXT NOT NULL, SubjectId TEXT NOT NULL, InstructorId TEXT NULL, GroupCount INTEGER NOT NULL, StudentCount INTEGER NOT NULL, QuestionCount INTEGER NOT NULL, OptionsPerQuestion INTEGER NOT NULL, CreatedAtUtc TEXT NOT NULL, Notes TEXT NULL)",
            "CREATE TABLE IF NOT EXISTS QuestionnaireVariants (QuestionnaireVariantId TEXT PRIMARY KEY, QuestionnaireSessionId TEXT NOT NULL, GroupNumber INTEGER NOT NULL, QuestionsOrderJson TEXT NOT NULL, OptionsOrderJson TEXT NOT NULL, CorrectAnswersJson TEXT NOT NULL)",
            "CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_Course_Date ON ScheduleEntries (CourseInstanceId, EntryDate)",
        };

        var alterStatements = new[]
        {
            "ALTER TABLE ScheduleEntries ADD COLUMN ClassGroupId TEXT NULL",
            "ALTER TABLE ScheduleEntries ADD COLUMN SubjectId TEXT NULL",
            "ALTER TABLE ScheduleEntries ADD COLUMN InstructorId TEXT NULL",
            "ALTER TABLE ScheduleEntries ADD COLUMN LessonStatus TEXT NOT NULL DEFAULT 'Programmed'",
            "ALTER TABLE CourseInstances ADD COLUMN Title TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE CourseInstances ADD COLUMN StudentCount INTEGER NOT NULL DEFAULT 0",
        };

        // All DDL and the sentinel write share one transaction; individual statement failures are
        // swallowed, so only a failure in Commit itself reaches the rollback below.
        using var tx = db.Database.BeginTransaction();
        try
        {
            foreach (var sql in createStatements)
            {
                try
                {
                    db.Database.ExecuteSqlRaw(sql);
                    // Only the first 80 characters are logged; for a shorter statement Math.Min
                    // uses its full length.
                    ClientLogService.Write($"v2 schema bootstrap: applied DDL [{sql.Substring(0, Math.Min(80, sql.Length))}...]");
                }
                catch (Exception ex)
                {
                    ClientLogService.Write($"v2 schema bootstrap warn (DDL): {ex.Message}");
                    // Continue — table might already exist by race condition.
                }
            }

            // SQLite has no ADD COLUMN IF NOT EXISTS, so each ALTER is attempted on every run that
            // reaches this point and errors are discarded; NOT NULL columns need a DEFAULT for
            // existing rows.
            foreach (var sql in alterStatements)
            {
                try
                {
                    db.Database.ExecuteSqlRaw(sql);
                    ClientLogService.Write($"v2 schema bootstrap: applied ALTER [{sql}]");
                }
                catch (Exception)
                {
                    // Expected on every run after the first one — ADD COLUMN throws
                    // "duplicate column name" which we silently ignore.
                }
            }

            // INSERT OR REPLACE keeps a single row per version and updates its timestamp if it is
            // rewritten.
            try
            {
                db.Database.ExecuteSqlRaw(
                    "INSERT OR REPLACE INTO _schema_version (Version, AppliedAtUtc) VALUES ({0}, {1})",
                    "2.1.0",
                    DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                ClientLogService.Write($"v2 schema bootstrap: sentinel write failed: {ex.Message}");
            }

            tx.Commit();
        }
        catch (Exception ex)
        {
            ClientLogService.Write($"v2 schema bootstrap: transaction rollback due to: {ex.Message}");
            try { tx.Rollback(); } catch { /* transaction already closed */ }
            // The exception is rethrown so startup reports it and stops, instead of seeding a
            // half-upgraded database.
            throw;
        }
    }

    /// <summary>
    /// Unlike the legacy file, this database is upgraded through EF migrations. Returns false when
    /// the migration failed and the exit is queued.
    /// </summary>
    private static bool EnsureNewDatabaseMigrated()
    {
        try
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Infrastructure.ZalneRelDbContext>();
            db.Database.Migrate();
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"{LocalizationService.Get("Err_MigrationFailed")}\n\n{ex.Message}",
                LocalizationService.Get("Err_DbError"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown only queues the exit, so OnStartup stops on the false result before the
            // licence check.
            System.Windows.Application.Current.Shutdown(-1);
            return false;
        }
    }
}
