/*
 * Builds the application's dependency-injection container once, at construction. It makes sure a
 * per-user data directory exists, loads appsettings.json from the executable's folder and sends
 * Serilog output to rolling files under that directory. It then registers database, API, import,
 * messaging, device and report services. The key provider and database bootstrapper are
 * singletons, while each request for a context gets a fresh one from the bootstrapper. Callers
 * resolve services through Get or Services, and Dispose releases the provider before flushing the
 * global logger.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using PriroNor.Data;
using PriroNor.Data.Security;
using PriroNor.Services.Behavior;
using PriroNor.Services.Devices;
using PriroNor.Services.Import;
using PriroNor.Services.Messaging;
using PriroNor.Domain.Abstractions;

namespace PriroNor.App;

public sealed class AppHost : IDisposable
{
    public const string SmsHttpClientName = "PriroNor.Sms";

    public IServiceProvider Services { get; }

    /// <summary>
    /// When the environment variable is set it replaces the whole path, otherwise a PriroNor folder
    /// under local application data is used. It is evaluated once per process.
    /// </summary>
    public static string DataDirectory { get; } =
        Environment.GetEnvironmentVariable("PRIRONOR_TEST_DATA")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroNor");

    /// <summary>
    /// Drops everything from the first plus sign, so "1.4.0+abc123" becomes "1.4.0". The literal is
    /// used only when the attribute is missing.
    /// </summary>
    public static string AppVersion =>
        typeof(AppHost).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "2.0.3";

    public AppHost()
    {
        // Must run before logging and database setup, since both write below this directory. A
        // directory that already exists is left as it is.
        System.IO.Directory.CreateDirectory(DataDirectory);

        var configuration = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .Build();

        var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();

        var logPath = Path.Combine(DataDirectory, "logs", "prironor-.log");
        // Each daily file is capped at 1024*1024*1024 bytes (1 GiB), and the 14 newest files are
        // kept.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logPath, rollingInterval: Serilog.RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        // With dispose set to true, the logging provider takes ownership of the static Serilog
        // logger created just above.
        services.AddLogging(b => b.AddSerilog(dispose: true));

        services.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(configuration);
        services.AddSingleton<IDateTimeProvider, SystemDateTimeProvider>();

        // If Database:AppSecret is absent, the literal default is passed to the key provider.
        var appSecret = configuration["Database:AppSecret"] ?? "YOUR_APP_SECRET";
        services.AddSingleton<IDatabaseKeyProvider>(_ => new DatabaseKeyProvider(appSecret, DataDirectory));
        // Created lazily on first resolve, with the database file taken from configuration or
        // PriroNor.db, always inside DataDirectory.
        services.AddSingleton(sp =>
        {
            var keys = sp.GetRequiredService<IDatabaseKeyProvider>();
            var dbPath = Path.Combine(DataDirectory, configuration["Database:FileName"] ?? "PriroNor.db");
            return new DatabaseBootstrapper(keys, dbPath, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DatabaseBootstrapper>>());
        });
        // Transient, so every consumer gets its own context from the shared bootstrapper rather
        // than sharing one instance.
        services.AddTransient(sp => sp.GetRequiredService<DatabaseBootstrapper>().CreateContext());

        PriroNor.ApiClient.ApiClientServiceCollectionExtensions.AddPriroNorApi(services, configuration, DataDirectory, AppVersion);

        services.AddTransient<NoorStudentImportService>();
        services.AddTransient<StudentLifecycleService>();
        services.AddTransient<TeacherImportService>();
        services.AddTransient<PriroNor.Services.SchoolProfileService>();
        services.AddTransient<PriroNor.Services.SubjectService>();
        services.AddTransient<PriroNor.Services.TeacherService>();
        services.AddTransient<PriroNor.Services.Timetable.TimetableService>();
        services.AddTransient<BehaviorService>();
        services.AddTransient<BehaviorSeeder>();
        services.AddTransient<AttendanceSyncService>();
        services.AddTransient<PriroNor.Services.Committees.CommitteeSetupService>();
        services.AddHttpClient(SmsHttpClientName, client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"PriroNor/{AppVersion}");
        });
        // Each SmsService receives a new context and the named client, which has a 30-second
        // timeout and a user agent carrying AppVersion.
        services.AddTransient<SmsService>(sp => new SmsService(
            sp.GetRequiredService<PriroNor.Data.PriroNorDbContext>(),
            sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient(SmsHttpClientName)));

        var zkOptions = new ZkBridgeOptions();
        // Bound once at startup and registered as fixed instances, so later edits to the file are
        // not picked up.
        configuration.GetSection("Zk").Bind(zkOptions);
        services.AddSingleton(zkOptions);
        services.AddSingleton<ZkBridgeClient>();

        var rules = new AttendanceRules();
        configuration.GetSection(AttendanceRules.SectionName).Bind(rules);
        services.AddSingleton(rules);
        services.AddSingleton<PriroNor.Reports.ReportService>();

        // Registrations must all precede this call, because the provider is built only once.
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Throws when T has no registration.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// The provider and its services are released before the static logger is flushed and closed.
    /// </summary>
    public void Dispose()
    {
        (Services as IDisposable)?.Dispose();
        Serilog.Log.CloseAndFlush();
    }
}
