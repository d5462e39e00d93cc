/*
 * Starts the desktop app: it applies the theme, then runs the heavy startup work inside a splash
 * dialog that shows one status message per step, and only then shows the login form. A successful
 * login yields a session, and a second splash builds the main shell from it before the WinForms
 * message loop runs. The static `_host` is filled during the first splash and serves every later
 * service lookup, including the page factory and the per-page `Make*` service builders that the
 * shell calls by key. Failures at any stage go to `ReportCrash`, and the host is disposed once the
 * main loop ends.
 */
using PriroNor.ApiClient;
using PriroNor.App.Shell;
using PriroNor.App.Views;
using PriroNor.ApiClient.Session;
using PriroNor.Services.Committees;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Modern;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services;
using PriroNor.Services.Behavior;
using PriroNor.Services.Devices;
using PriroNor.Services.Import;
using PriroNor.Services.Messaging;
using PriroNor.Services.Timetable;
using PriroNor.Data.Security;
using PriroNor.Reports;
using Serilog;
using Microsoft.Extensions.DependencyInjection;

namespace PriroNor.App;

internal static class Program
{
    /// <summary>
    /// Null until the first splash's AppHost step runs; every method below reads it, so none may be
    /// called before that step completes.
    /// </summary>
    private static AppHost _host = null!;

    [STAThread]
    private static void Main(string[] args)
    {
        // تهيئة WinForms قبل إظهار شاشة الانطلاق.
        ApplicationConfiguration.Initialize();
        ThemeManager.RightToLeft = true;
        // The `--dark` argument, compared case-insensitively, overrides the saved theme
        // preference.
        ThemeManager.Apply(args.Contains("--dark", StringComparer.OrdinalIgnoreCase)
            ? ThemeMode.Dark
            : ShellPreferences.Load().Theme);

        // ------------------------------------------------ شاشة الانطلاق ---
        // كل التهيئة الثقيلة داخل شاشة الانطلاق نفسها، وكل خطوة
        // تحدّث رسالة الحالة في الشاشة.
        using (var splash = new StartupSplash(async stage =>
        {
            // تحميل الخط العربي.
            stage("تحميل الخط العربي وهوية راصد نور…");
            // Yields before the first real work so the splash can process pending messages and
            // show the stage text.
            await Task.Yield();
            // Reading the property is enough to load the font family, and the value is discarded.
            _ = AppFonts.PrimaryFamily;

            // تهيئة الخدمات والإعدادات.
            stage("تهيئة الخدمات والإعدادات المحلية…");
            // The host is built on a thread-pool thread so the splash stays responsive; the steps
            // that follow rely on `_host` being assigned here.
            _host = await Task.Run(() => new AppHost());

            // تهيئة مكتبة التشفير وتحميل الجلسة المحفوظة.
            stage("التحقق من تخزين الجلسة ومكتبة التشفير…");
            await Task.Run(() =>
            {
                // The encryption library is initialised in the same background task and before the
                // saved session is loaded.
                SqlCipherConnectionFactory.Initialize();
                _host.Get<ISessionStore>().Load();
            });
        }))
        {
            // Anything other than OK, whether cancelled or failed, ends the program before login;
            // only a recorded failure is reported.
            if (splash.ShowDialog() != DialogResult.OK)
            {
                if (splash.Failure is { } failure)
                    ReportCrash(failure);
                return;
            }
        }

        try
        {
            // Global handlers are attached only after the first splash, so failures inside it
            // reach the user only through `splash.Failure`.
            Application.ThreadException += (_, e) => ReportCrash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                ReportCrash(e.ExceptionObject as Exception);

            // شاشة الدخول.
            var session = Authenticate(args);
            // A null session means the login dialog was not confirmed, and the app exits quietly.
            if (session is null) return;

            // نافذة التطبيق تُبنى في شاشة انطلاق أيضاً: لا فراغ أبيض بين
            // شاشة الدخول والشاشة الرئيسية.
            MainShell? shell = null;
            using (var buildSplash = new StartupSplash(async stage =>
                   {
                       stage("تجهيز القوائم ومساحة العمل…");
                       await Task.Yield();
                       // The shell is assigned through the captured local, so it is still null if
                       // this callback throws before finishing.
                       shell = BuildShell(session);
                       stage("تطبيق المظهر وحجم الشاشة…");
                       ApplyForcedSize(shell, args);
                       await Task.Yield();
                   }))
            {
                // A failed build disposes any half-built shell so its window handles are not left
                // open.
                if (buildSplash.ShowDialog() != DialogResult.OK || shell is null)
                {
                    if (buildSplash.Failure is { } f) ReportCrash(f);
                    shell?.Dispose();
                    return;
                }
            }

            // اختبار: `--page <مفتاح>` يفتح الشاشة المطلوبة بعد النافذة مباشرة.
            var startPage = Option(args, "--page");
            // Navigation waits for `Shown`, so the requested page, for example `--page students`,
            // opens only after the window is visible.
            if (startPage is not null)
                shell.Shown += (_, _) => shell.Navigate(startPage);

            // Blocks until the shell closes; the `finally` block then disposes the host.
            Application.Run(shell);
        }
        finally
        {
            _host?.Dispose();
        }
    }

    private static UserSession? Authenticate(string[] args)
    {
        var auth = _host.Get<AuthService>();
        // The login form gets the auth service, the database bootstrapper and the session store
        // from the same host.
        using var login = new LoginForm(auth, _host.Get<DatabaseBootstrapper>(), _host.Get<ISessionStore>());
        // `login.Session` is read only when the dialog returns OK.
        return login.ShowDialog() == DialogResult.OK ? login.Session : null;
    }

    /// <summary>نافذة التطبيق الرئيسية: قوائم + لوحة سياق + شريط حالة.</summary>
    private static MainShell BuildShell(UserSession session)
    {
        var auth = _host.Get<AuthService>();
        // `CreatePage` is handed over as a factory; the shell asks it for a page by key, and an
        // unknown key yields null.
        var shell = new MainShell(CreatePage)
        {
            SchoolName = session.SchoolName,
        };
        // حالة الاتصال وأيام السماح تُعرض في شريط الحالة.
        shell.SetConnectionState(!session.IsOffline, auth.OfflineDaysRemaining());
        shell.SetStatus("راصد نور — جاهز للعمل");
        return shell;
    }

    /// <summary>إنشاء شاشة الوحدة حسب مفتاحها.</summary>
    private static SrPage? CreatePage(string key) => key switch
    {
        "dashboard" => new PriroNor.App.Shell.DashboardPage(Db),
        "students" => new StudentsPage(Db),
        "withdrawn" => new WithdrawnStudentsPage(Db, MakeLifecycleService),
        "import" => new ImportPage(Db, MakeImportService, MakeLifecycleService, _host.Get<AuthService>()),
        "committees" => new CommitteesPage(Db, MakeCommitteeService),
        "subjects" => new SubjectsPage(Db, MakeSubjectService),
        "teachers" => new TeachersPage(Db, MakeTeacherService, MakeTeacherImportService),
        "timetable" => new TimetablePage(Db, MakeTimetableService),
        "violations" => new ViolationsPage(Db, MakeBehaviorService, MakeSmsService, _host.Get<AuthService>()),
        "behaviorsettings" => new BehaviorSettingsPage(Db, MakeBehaviorService, MakeBehaviorSeeder),
        "behaviorforms" => new BehaviorFormsPage(Db, MakeBehaviorService, _host.Get<ReportService>(), _host.Get<AuthService>()),
        "smssettings" => new SmsSettingsPage(Db, MakeSmsService),
        "noorgrades" => new NoorGradesPage(),
        "attendance" => new AttendancePage(Db),
        "reports" => new ReportsPage(Db, _host.Get<ReportService>(), _host.Get<AuthService>()),
        "omrprint" => new OmrPrintPage(Db, _host.Get<ReportService>(), _host.Get<AuthService>()),
        "devices" => new DevicesPage(Db, _host.Get<ZkBridgeClient>(), MakeSyncService),
        "settings" => new SettingsPage(_host.Get<DatabaseBootstrapper>(), _host.Get<AuthService>(), Db, MakeProfileService, _host.Get<ZkBridgeClient>()),
        _ => null,
    };

    /// <summary>
    /// Each call creates a fresh context; pages receive this method as a delegate and can open
    /// contexts when they need them.
    /// </summary>
    private static PriroNorDbContext Db() => _host.Get<DatabaseBootstrapper>().CreateContext();

    /// <summary>
    /// `ActivatorUtilities` resolves the remaining constructor arguments from the container and
    /// uses the given context for the `PriroNorDbContext` parameter. The builders below follow the
    /// same pattern.
    /// </summary>
    private static NoorStudentImportService MakeImportService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<NoorStudentImportService>(_host.Services, db);

    private static AttendanceSyncService MakeSyncService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<AttendanceSyncService>(_host.Services, db);

    private static SchoolProfileService MakeProfileService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<SchoolProfileService>(_host.Services, db);

    private static TimetableService MakeTimetableService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<TimetableService>(_host.Services, db);

    private static StudentLifecycleService MakeLifecycleService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<StudentLifecycleService>(_host.Services, db);

    private static TeacherImportService MakeTeacherImportService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<TeacherImportService>(_host.Services, db);

    /// <summary>
    /// The SMS service is built by hand with the named HTTP client that `AppHost.SmsHttpClientName`
    /// selects.
    /// </summary>
    private static SmsService MakeSmsService(PriroNorDbContext db) =>
        new SmsService(db, _host.Get<System.Net.Http.IHttpClientFactory>().CreateClient(AppHost.SmsHttpClientName));

    private static BehaviorService MakeBehaviorService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<BehaviorService>(_host.Services, db);

    private static BehaviorSeeder MakeBehaviorSeeder(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<BehaviorSeeder>(_host.Services, db);

    private static TeacherService MakeTeacherService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<TeacherService>(_host.Services, db);

    private static SubjectService MakeSubjectService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<SubjectService>(_host.Services, db);

    private static CommitteeSetupService MakeCommitteeService(PriroNorDbContext db) =>
        ActivatorUtilities.CreateInstance<CommitteeSetupService>(_host.Services, db);

    /// <summary>قيمة خيار سطر الأوامر بعد اسمه (أو null).</summary>
    private static string? Option(string[] args, string name)
    {
        // The option name is matched case-insensitively, and only the first occurrence counts.
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // For `--size 1366x768` the result is `"1366x768"`; a flag given as the last argument has
        // no value and yields null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// تطبيق حجم نافذة مثبت: `--size WxH` (مثلاً 1366x768) — للاختبار على
    /// دقَّات مختلفة. يعطل الحجم التلقائي للنافذة.
    /// </summary>
    private static void ApplyForcedSize(SrForm form, string[] args)
    {
        var size = Option(args, "--size");
        if (size is null) return;
        // Either letter case splits the value: `"1366X768"` becomes `["1366","768"]`, so w=1366
        // and h=768. A value such as `"1366"` gives one part and is ignored.
        var parts = size.Split('x', 'X');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var w)
            || !int.TryParse(parts[1], out var h))
            return;

        // Auto-fit is switched off first so the fixed size is not replaced; the window is placed
        // at 40,40 with the requested size.
        form.AutoFitToScreen = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(40, 40);
        form.Size = new System.Drawing.Size(w, h);
    }

    /// <summary>يسجّل الاستثناء ويعرض رسالة عربية مألوفة بدلاً من الانهيار الصامت.</summary>
    private static void ReportCrash(Exception? ex)
    {
        // The unhandled-exception event can carry a non-Exception object, which the `as` cast
        // turns into null, and nothing is shown for it.
        if (ex is null) return;
        // A failure while logging is swallowed so the message box still appears.
        try { Log.Fatal(ex, "خطأ غير متوقّع أوقف العملية."); } catch { }
        // The message shows the exception text and the logs folder under the app data directory.
        RJMessageBox.Show(
            $"حدث خطأ غير متوقّع:\n\n{ex.Message}\n\n" +
            $"التفاصيل في: {Path.Combine(AppHost.DataDirectory, "logs")}",
            "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
