/*
 * Configures and runs the web host: Main registers Razor components, feature modules and
 * application services, picks the license service by environment, builds the app, and brings the
 * database schema up to date before the pipeline is built and any request is served. The database
 * work runs in a fixed order inside one service scope: EnsureCreated builds a missing database,
 * EnsureColumns adds later tables, columns and indexes and fixes default instances, Development
 * seeds sample instances, and CleanupLegacyReportDefinitions drops or hides listed report rows.
 * IsHttpsEnabled reads configuration once to decide whether HSTS and HTTPS redirection are added.
 * LogReportScriptSecretStatus only writes log entries about report script protection and changes
 * nothing.
 */
using ExchangeReportPlus.Host;
using ExchangeReportPlus.Host.Components;
using ExchangeReportPlus.Host.Logging;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Host.Security;
using ExchangeReportPlus.Infrastructure;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.Security;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.Dashboard;
using ExchangeReportPlus.Modules.Auth;
using ExchangeReportPlus.Modules.Instances;
using ExchangeReportPlus.Modules.ReportsCatalog;
using ExchangeReportPlus.Modules.ReportsExecution;
using ExchangeReportPlus.Shared;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace ExchangeReportPlus.Host;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // When the process is started by the Windows service manager it runs under the service
        // name ReportEx; when launched any other way this call leaves hosting unchanged.
        builder.Host.UseWindowsService(options => { options.ServiceName = "ReportEx"; });

        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // Of the modules, only the infrastructure module is passed the application configuration;
        // the others register with the service collection alone.
        builder.Services
            .AddModule<DesignSystemModule>()
            .AddModule<DashboardModule>()
            .AddModule<ReportsExecutionModule>()
            .AddModule<ReportsCatalogModule>()
            .AddModule<InstancesModule>()
            .AddModule<AuthModule>()
            .AddModule<InfrastructureModule>(builder.Configuration);
        builder.Services.AddScoped<CertificateStorageService>();
        builder.Services.AddScoped<ExchangeOnlineCertificateGenerator>();
        // A singleton, so one instance is shared by every request and interactive circuit, unlike
        // the scoped services around it, which get a fresh instance per scope.
        builder.Services.AddSingleton<FilterPresetService>();
        builder.Services.AddScoped<AuditLogService>();
        // Log unhandled exceptions.
        builder.Services.AddExceptionHandler<ApplicationExceptionLoggingHandler>();
        // Added as another ILoggerProvider, so it receives log entries alongside the default
        // logging providers rather than replacing them.
        builder.Services.AddSingleton<ILoggerProvider, ApplicationErrorLoggerProvider>();
        builder.Services.AddScoped<IReportMenuRefreshHub, ReportMenuRefreshHub>();
        builder.Services.AddScoped<ClientInstallationService>();
        builder.Services.AddScoped<LicenseBlockedStateStore>();
        builder.Services.AddScoped<RegistryConnectionStore>();
        builder.Services.AddScoped<IUserPreferencesService, UserPreferencesService>();
        builder.Services.AddScoped<IReportNavigationService, ReportNavigationService>();
        builder.Services.AddScoped<ViewAllReportsModalState>();
        builder.Services.AddScoped<DashboardStatsService>();
        // Named client with a 60-second timeout instead of the HttpClient default of 100 seconds;
        // code gets this timeout only by asking the factory for the name MarketplaceRegistry.
        builder.Services.AddHttpClient("MarketplaceRegistry", client => client.Timeout = TimeSpan.FromSeconds(60));
        builder.Services.AddScoped<MarketplaceService>();
        builder.Services.AddSingleton<ProductInstallInfo>();
        builder.Services.AddSingleton<InstallRegistryInfo>();
        builder.Services.AddScoped<HcAdminLicenseService>();
        // Development uses DevelopmentLicenseService; other environments map ILicenseService onto
        // the scoped HcAdminLicenseService registered above, so within one scope the interface and
        // the concrete type resolve to the same instance.
        if (builder.Environment.IsDevelopment())
        {
            builder.Services.AddScoped<ExchangeReportPlus.Shared.Licensing.ILicenseService, DevelopmentLicenseService>();
        }
        else
        {
            builder.Services.AddScoped<ExchangeReportPlus.Shared.Licensing.ILicenseService>(sp =>
                sp.GetRequiredService<HcAdminLicenseService>());
        }
        builder.Services.AddScoped<ExchangeReportPlus.Shared.Licensing.IReportLicenseGate, ReportLicenseGateService>();
        builder.Services.AddHostedService<LicenseScheduledRefreshService>();
        builder.Services.AddHostedService<InstanceConnectionHostedService>();

        var app = builder.Build();
        // ProductInstallInfo comes from the built container, so branding can only be set after
        // Build; it is set before Run, ahead of the first request.
        AppBranding.Configure(app.Services.GetRequiredService<ProductInstallInfo>().BrowserTitle);
        LogReportScriptSecretStatus(app);

        // Ensure database exists with latest schema
        using (var scope = app.Services.CreateScope())
        {
            // The context is scoped, so a scope is created to resolve it outside any request;
            // disposing the scope at the end of the block disposes the context too.
            var db = scope.ServiceProvider.GetRequiredService<ExchangeReportPlusDbContext>();
            // EnsureCreated builds the full model schema only when the database does not exist and
            // changes nothing on an existing one, which is why EnsureColumns follows to add what
            // older databases lack.
            db.Database.EnsureCreated();
            EnsureColumns(db);
            // Sample data is added only in Development and only after EnsureColumns, so the
            // IsDefault column exists before seeded rows set it.
            if (app.Environment.IsDevelopment())
                SeedExchangeInstances(db);
            // Runs in every environment, after seeding, so listed report rows are removed or
            // hidden on each start.
            CleanupLegacyReportDefinitions(db);
        }

        // createScopeForErrors gives the re-executed /Error request its own service scope, so
        // scoped services used while rendering the error page are not those of the failed request.
        app.UseExceptionHandler("/Error", createScopeForErrors: true);
        // Computed once and reused for both HSTS and redirection, so the two always agree.
        var httpsEnabled = IsHttpsEnabled(app);
        if (!app.Environment.IsDevelopment() && httpsEnabled)
        {
            app.UseHsts();
        }

        // Responses that finish with an error status and no body are re-executed against
        // /not-found, again in a fresh scope.
        app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
        if (httpsEnabled)
        {
            app.UseHttpsRedirection();
        }
        // Placed before antiforgery and endpoint mapping so its middleware runs ahead of them for
        // each request.
        app.UseAuthModule();
        app.UseAntiforgery();

        // AllowAnonymous keeps static files reachable even if an authorization policy applies to
        // the other endpoints.
        app.MapStaticAssets().AllowAnonymous();
        app.MapAccountEndpoints();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        // Blocks until the host shuts down; hosted services such as the license refresh and
        // instance connection services start here.
        app.Run();
    }

    /// <summary>
    /// Logs how report script decryption/verification is configured.
    /// </summary>
    internal static void LogReportScriptSecretStatus(WebApplication app)
    {
        var config = app.Configuration;
        // A missing value and a whitespace-only value both become empty after the trim and take
        // the same branch.
        var publicPem = config["ReportScript:PublicKeyPem"]?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(publicPem))
        {
            // Only Production warns about a missing key; Development and other environments return
            // without logging anything.
            if (app.Environment.IsProduction())
            {
                app.Logger.LogWarning(
                    "Sealed report scripts require ReportScript:PublicKeyPem in appsettings.Production.json. " +
                    "Run InstallConfig apply during MSI install.");
            }

            return;
        }

        // The key lookup is tried only on Windows; its out value is discarded because only success
        // decides which message is logged.
        if (OperatingSystem.IsWindows() && ReportScriptSplitKey.TryResolveFullKey(out _))
        {
            app.Logger.LogInformation("Report script decryption/verification is configured (protection profile + RSA public PEM).");
            return;
        }

        // Reached when a public key is set but the full key could not be resolved; Development may
        // then rely on a symmetric key given in configuration.
        if (app.Environment.IsDevelopment()
            && !string.IsNullOrWhiteSpace(config["ReportScript:SymmetricKeyBase64"]))
        {
            app.Logger.LogInformation("Report script decryption using Development configuration (local dev without InstallConfig apply).");
            return;
        }

        // Reached when a public key is present but neither the resolved key nor the Development
        // fallback applies, in any environment.
        app.Logger.LogWarning(
            "Report script protection is not configured. {Message}",
            "Report script protection is not configured. Re-run the installer or InstallConfig apply.");
    }

    /// <summary>
    /// Runs on every start against an existing or newly created database. Each statement goes
    /// through Exec, which discards any exception, so a failing statement, such as adding a column
    /// that already exists, does not stop the ones after it. Statements that both create a table
    /// and later add a column to it cover new and older databases alike. The method ends by making
    /// sure each instance type has a default and saving that.
    /// </summary>
    internal static void EnsureColumns(ExchangeReportPlusDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        // Raw commands run on the underlying DbConnection, which has to be open; it is opened here
        // only if the context has not already opened it.
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();

        void Exec(string sql)
        {
            // Every exception is caught, not only duplicate-column errors, so a statement that
            // fails for any reason is skipped silently.
            try { using var cmd = conn.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
            catch { /* Column already exists or table unavailable — safe to ignore */ }
        }

        Exec("ALTER TABLE ReportDefinitions ADD COLUMN Version TEXT NOT NULL DEFAULT '1.0.0'");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN IsPublished INTEGER NOT NULL DEFAULT 0");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN DownloadCount INTEGER NOT NULL DEFAULT 0");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN ScriptCiphertext TEXT NOT NULL DEFAULT ''");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN ScriptSignature TEXT NOT NULL DEFAULT ''");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN ScriptHash TEXT NOT NULL DEFAULT ''");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN LastPublishedUtc TEXT NULL");
        // Backfills only published rows whose LastPublishedUtc is still null, so repeat starts
        // match no rows; a published row with UpdatedUtc X and no LastPublishedUtc gets X once.
        Exec("UPDATE ReportDefinitions SET LastPublishedUtc = UpdatedUtc WHERE IsPublished = 1 AND LastPublishedUtc IS NULL");
        // A newly created table already has IsSaved and SavedLabel, so the two ALTERs that follow
        // fail and are ignored; on an older table they add the missing columns.
        Exec(@"CREATE TABLE IF NOT EXISTS ReportExecutions (
    Id TEXT NOT NULL PRIMARY KEY,
    ReportDefinitionId TEXT NOT NULL,
    ExchangeInstanceId TEXT NOT NULL,
    ReportName TEXT NOT NULL,
    InstanceName TEXT NOT NULL,
    ParametersJson TEXT NOT NULL,
    Status TEXT NOT NULL,
    ErrorMessage TEXT NULL,
    ResultJson TEXT NOT NULL,
    RowCount INTEGER NOT NULL,
    DurationMs INTEGER NOT NULL,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL,
    IsSaved INTEGER NOT NULL DEFAULT 0,
    SavedLabel TEXT NOT NULL DEFAULT ''
)");
        Exec("ALTER TABLE ReportExecutions ADD COLUMN IsSaved INTEGER NOT NULL DEFAULT 0");
        Exec("ALTER TABLE ReportExecutions ADD COLUMN SavedLabel TEXT NOT NULL DEFAULT ''");
        // TimingJson is not in the CREATE statement above, so every table gets it only through
        // this ALTER.
        Exec("ALTER TABLE ReportExecutions ADD COLUMN TimingJson TEXT NOT NULL DEFAULT ''");
        Exec("""
            CREATE TABLE IF NOT EXISTS AppPreferences (
                Key TEXT NOT NULL PRIMARY KEY,
                Value TEXT NOT NULL
            )
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS ApplicationAuditLogs (
                Id TEXT NOT NULL PRIMARY KEY,
                Timestamp TEXT NOT NULL,
                Action TEXT NOT NULL,
                Status TEXT NOT NULL,
                User TEXT NOT NULL,
                Resource TEXT NOT NULL,
                Detail TEXT NOT NULL,
                InstanceName TEXT NULL,
                DurationMs INTEGER NOT NULL
            )
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS ApplicationErrorLogs (
                Id TEXT NOT NULL PRIMARY KEY,
                OccurredUtc TEXT NOT NULL,
                Source TEXT NOT NULL,
                Severity TEXT NOT NULL,
                Category TEXT NOT NULL,
                Operation TEXT NULL,
                Message TEXT NOT NULL,
                ExceptionType TEXT NULL,
                StackTrace TEXT NULL,
                InnerException TEXT NULL,
                ActivityTraceId TEXT NULL,
                RequestPath TEXT NULL,
                RequestMethod TEXT NULL,
                UserName TEXT NULL
            )
            """);
        Exec("CREATE INDEX IF NOT EXISTS IX_ApplicationErrorLogs_OccurredUtc ON ApplicationErrorLogs(OccurredUtc)");
        // Operation is already in the CREATE statement; this ALTER adds it only to tables created
        // before the column existed.
        Exec("ALTER TABLE ApplicationErrorLogs ADD COLUMN Operation TEXT NULL");
        Exec("""
            CREATE TABLE IF NOT EXISTS RegistryReportInstallClients (
                ReportDefinitionId TEXT NOT NULL,
                ClientId TEXT NOT NULL,
                LastInstalledUtc TEXT NOT NULL,
                PRIMARY KEY (ReportDefinitionId, ClientId)
            )
            """);
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN IsDeprecated INTEGER NOT NULL DEFAULT 0");
        Exec("ALTER TABLE ReportDefinitions ADD COLUMN HostMarketplaceRemovedUtc TEXT NULL");
        Exec("""
            CREATE TABLE IF NOT EXISTS ReportDefinitionPublishHistories (
                Id TEXT NOT NULL PRIMARY KEY,
                ReportDefinitionId TEXT NOT NULL,
                Version TEXT NOT NULL,
                Changelog TEXT NOT NULL,
                PublishedUtc TEXT NOT NULL,
                ScriptHash TEXT NULL
            )
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS RegistryClients (
                Id TEXT NOT NULL PRIMARY KEY,
                ExternalClientId TEXT NOT NULL,
                ProtectedSecretBase64 TEXT NOT NULL,
                Email TEXT NOT NULL,
                OrganizationName TEXT NOT NULL,
                Status TEXT NOT NULL,
                CreatedUtc TEXT NOT NULL,
                UpdatedUtc TEXT NOT NULL
            )
            """);
        Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_RegistryClients_ExternalClientId ON RegistryClients (ExternalClientId)");
        Exec("""
            CREATE TABLE IF NOT EXISTS RegistryClientActivities (
                Id TEXT NOT NULL PRIMARY KEY,
                ExternalClientId TEXT NOT NULL,
                Utc TEXT NOT NULL,
                Action TEXT NOT NULL,
                Success INTEGER NOT NULL,
                HttpStatus INTEGER NULL,
                Detail TEXT NOT NULL,
                ReportDefinitionId TEXT NULL
            )
            """);
        Exec("CREATE INDEX IF NOT EXISTS IX_RegistryClientActivities_Client ON RegistryClientActivities (ExternalClientId)");
        Exec("CREATE INDEX IF NOT EXISTS IX_RegistryClientActivities_Utc ON RegistryClientActivities (Utc)");
        // Must come before the loop below, which filters and sets IsDefault through the model.
        Exec("ALTER TABLE ExchangeInstances ADD COLUMN IsDefault INTEGER NOT NULL DEFAULT 0");

        // For each type that has instances but none marked default, the oldest by CreatedUtc
        // becomes the default. Example: two OnPrem instances created on day 1 and day 5, neither
        // default, make the day-1 instance default. The ordering runs in memory after AsEnumerable
        // loads every instance of that type.
        foreach (var type in new[] { "OnPrem", "ExchangeOnline" })
        {
            if (!db.ExchangeInstances.Any(x => x.Type == type && x.IsDefault))
            {
                var first = db.ExchangeInstances.Where(x => x.Type == type).AsEnumerable()
                    .OrderBy(x => x.CreatedUtc).FirstOrDefault();
                if (first != null) first.IsDefault = true;
            }
        }
        // One save persists the default chosen for both types.
        db.SaveChanges();
    }

    internal static void SeedExchangeInstances(ExchangeReportPlusDbContext db)
    {
        // Seeds only an empty table, so any existing instance, even a single one, prevents
        // seeding.
        if (db.ExchangeInstances.Any()) return;

        var now = DateTimeOffset.UtcNow;
        // Web defaults serialize property names in camel case and read them case-insensitively,
        // which sets the shape stored in ConfigJson.
        var opts = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
        // Exactly one instance per type is marked default, the rule EnsureColumns keeps for
        // existing data; the last instance is disabled.
        db.ExchangeInstances.AddRange(
            new ExchangeInstance
            {
                Id          = Guid.NewGuid(),
                Name        = "HQ On-Premises Exchange",
                Type        = "OnPrem",
                ConfigJson  = System.Text.Json.JsonSerializer.Serialize(
                    new OnPremConfig
                    {
                        RemotePowerShellHost = "mail.contoso.com",
                        DomainController     = "dc.contoso.com",
                        Username             = @"CONTOSO\exadmin",
                        EncryptedPassword    = "DEMO",
                    }, opts),
                IsEnabled   = true,
                IsDefault   = true,
                CreatedUtc  = now.AddDays(-30),
                UpdatedUtc  = now.AddDays(-2),
            },
            new ExchangeInstance
            {
                Id          = Guid.NewGuid(),
                Name        = "Branch Office Exchange",
                Type        = "OnPrem",
                ConfigJson  = System.Text.Json.JsonSerializer.Serialize(
                    new OnPremConfig
                    {
                        RemotePowerShellHost = "mail-branch.contoso.com",
                        DomainController     = "dc-branch.contoso.com",
                        Username             = @"CONTOSO\branchadmin",
                        EncryptedPassword    = "DEMO",
                    }, opts),
                IsEnabled   = true,
                CreatedUtc  = now.AddDays(-20),
                UpdatedUtc  = now.AddDays(-5),
            },
            new ExchangeInstance
            {
                Id          = Guid.NewGuid(),
                Name        = "Microsoft 365 – Production",
                Type        = "ExchangeOnline",
                ConfigJson  = System.Text.Json.JsonSerializer.Serialize(
                    new ExchangeOnlineConfig
                    {
                        TenantName           = "contoso.onmicrosoft.com",
                        ClientId             = "aaaabbbb-1111-2222-3333-ccccddddeeee",
                        CertificatePath      = string.Empty,
                        EncryptedCertPassword = "DEMO",
                    }, opts),
                IsEnabled   = true,
                IsDefault   = true,
                CreatedUtc  = now.AddDays(-15),
                UpdatedUtc  = now.AddDays(-1),
            },
            new ExchangeInstance
            {
                Id          = Guid.NewGuid(),
                Name        = "Microsoft 365 – Dev Tenant",
                Type        = "ExchangeOnline",
                ConfigJson  = System.Text.Json.JsonSerializer.Serialize(
                    new ExchangeOnlineConfig
                    {
                        TenantName           = "contosodev.onmicrosoft.com",
                        ClientId             = "ffffeeee-9999-8888-7777-000011112222",
                        CertificatePath      = string.Empty,
                        EncryptedCertPassword = string.Empty,
                    }, opts),
                IsEnabled   = false,
                CreatedUtc  = now.AddDays(-10),
                UpdatedUtc  = now.AddDays(-10),
            });
        db.SaveChanges();
    }

    internal static bool IsHttpsEnabled(WebApplication app)
    {
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            return false;
        }

        var configuredUrls = app.Configuration["ASPNETCORE_URLS"]?.Trim();
        if (!string.IsNullOrEmpty(configuredUrls))
        {
            return configuredUrls.Contains("https://", StringComparison.OrdinalIgnoreCase);
        }

        var kestrel = app.Configuration.GetSection("Kestrel:Endpoints");
        // No URL setting and no endpoint section at all is treated as HTTPS being on.
        if (!kestrel.Exists())
        {
            return true;
        }

        foreach (var endpoint in kestrel.GetChildren())
        {
            var endpointUrl = endpoint["Url"]?.Trim();
            if (!string.IsNullOrEmpty(endpointUrl) &&
                endpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Endpoints exist but none has an https Url, including endpoints with no Url.
        return false;
    }

    /// <summary>
    /// Deletes listed report shells that never received a script, then marks listed marketplace
    /// codes as removed from the host. Rows with ciphertext are kept, and rows already marked are
    /// left alone, so repeat starts change nothing once applied.
    /// </summary>
    internal static void CleanupLegacyReportDefinitions(ExchangeReportPlusDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            conn.Open();

        // One command object is reused for both statements by swapping its text between
        // executions.
        using var cmd = conn.CreateCommand();
        // Host sealed shells that never received a script (developer database / retired shells)
        cmd.CommandText = """
DELETE FROM ReportDefinitions
WHERE Code IN ('mailbox-sizes','distribution-groups','mailbox-usage','license-assignments')
  AND (ScriptCiphertext IS NULL OR ScriptCiphertext = '')
""";
        cmd.ExecuteNonQuery();

        // Marketplace packages that must not appear in the host dashboard shell
        cmd.CommandText = """
UPDATE ReportDefinitions
SET HostMarketplaceRemovedUtc = COALESCE(HostMarketplaceRemovedUtc, datetime('now')),
    UpdatedUtc = datetime('now')
WHERE Code IN (
    'exo-shared-mailbox-analysis',
    'onprem-shared-mailbox-analysis',
    'onprem-resource-mailbox-analysis',
    'onprem-distribution-group-delivery',
    'exo-group-delivery-settings',
    'exo-mailflow-message-delivery-analysis',
    'onprem-mailflow-message-delivery-analysis',
    'exo-safe-attachments-policies',
    'exo-safe-links-policies')
  AND HostMarketplaceRemovedUtc IS NULL
""";
        // COALESCE keeps any earlier removal time, and the IS NULL filter means UpdatedUtc is set
        // only the first time a row is marked.
        cmd.ExecuteNonQuery();
    }
}
