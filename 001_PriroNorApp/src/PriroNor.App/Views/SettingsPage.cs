/*
 * Builds the school settings screen: text fields for the school's profile, a logo preview, theme
 * buttons, a backup action and a read-only system information card, all laid out once in the
 * constructor. Activation fills the fields from the stored profile, and the save, logo and clear
 * actions write back through it. Each of these operations opens its own database context from the
 * context factory, wraps it in a profile service from the service factory, and disposes the
 * context when the operation ends. Every handler reports its outcome through the bottom status
 * line, except logo and backup failures, which open modal dialogs.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services;
using PriroNor.Services.Devices;

namespace PriroNor.App.Views;

/// <summary>
/// الإعدادات — موحّدة. بيانات المدرسة الرسمية (تظهر في ترويسة كل تقرير)، الشعار، المظهر
/// الداكن، النسخ الاحتياطي، ومعلومات النظام.
/// </summary>
public sealed class SettingsPage : SrPage
{
    private readonly DatabaseBootstrapper _database;
    private readonly AuthService          _auth;
    /// <summary>
    /// Builds a profile service around one given context, so the service must not be used after
    /// that context is disposed; each method creates both together.
    /// </summary>
    private readonly Func<PriroNorDbContext, SchoolProfileService> _profileFactory;
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly ZkBridgeClient _bridge;

    /// <summary>
    /// Created in the constructor before the cards are built, because the school card places these
    /// exact instances in its grid.
    /// </summary>
    private readonly SrTextBox _schoolName, _directorate, _ministryNumber, _academicYear;
    private readonly PictureBox _logoPreview;
    private readonly SrLabel _logoHint;
    private readonly SrLabel _status;
    /// <summary>
    /// Nullable because it is assigned inside the school card builder rather than at declaration;
    /// the constructor calls that builder, so it is set once construction finishes.
    /// </summary>
    private SrLabel? _licensedSchools;

    public SettingsPage(DatabaseBootstrapper database, AuthService auth, Func<PriroNorDbContext> dbFactory,
                         Func<PriroNorDbContext, SchoolProfileService> profileFactory, ZkBridgeClient bridge)
    {
        _database = database; _auth = auth; _dbFactory = dbFactory; _profileFactory = profileFactory; _bridge = bridge;
        PageTitle       = "الإعدادات";
        PageDescription = "بيانات المدرسة والشعار والمظهر والنسخ الاحتياطي";

        _schoolName     = NewBox("اسم المدرسة كما يظهر في التقارير");
        _directorate    = NewBox("الإدارة العامة للتعليم بمنطقة …");
        _ministryNumber = NewBox("الرقم الإحصائي");
        _academicYear   = NewBox("1446-1447");
        _logoPreview    = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        // Shows the initial empty-logo text until the first load replaces it through the logo
        // display method.
        _logoHint       = new SrLabel { Dock = DockStyle.Bottom, Role = SrTextRole.Caption, AutoSize = false, Height = 34, TextAlign = ContentAlignment.MiddleCenter, Text = "لا يوجد شعار" };

        // Outer layout with two columns and three rows: school and logo cards on top, appearance
        // and backup in the middle, diagnostics across the remaining height.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Color.Transparent,
        };
        // العمود العريض يحوي حقول المدرسة — والحقول تملأه (Fill) ليسير الإدخال على طول الصف.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        // Fixed heights of 340 and 150 pixels for the first two rows; the third percent row takes
        // whatever height is left for the diagnostics card.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 340));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(BuildSchoolCard(),     0, 0);
        grid.Controls.Add(BuildLogoCard(),       1, 0);
        grid.Controls.Add(BuildAppearanceCard(), 0, 1);
        grid.Controls.Add(BuildBackupCard(),     1, 1);
        var diagnostics = BuildDiagnosticsCard();
        grid.Controls.Add(diagnostics, 0, 2);
        // Without the column span the diagnostics card would be squeezed into the 62 percent
        // column.
        grid.SetColumnSpan(diagnostics, 2);

        // Created after the cards, but every status message is raised from a click handler or
        // activation, which can only happen after construction.
        _status = new SrLabel { Dock = DockStyle.Bottom, Role = SrTextRole.Caption, AutoSize = false, Height = 32, TextAlign = ContentAlignment.MiddleRight };
        // WinForms docks in reverse order of addition, so the status line added last claims the
        // bottom strip first and the grid fills what remains.
        Controls.Add(grid);
        Controls.Add(_status);
    }

    /// <summary>يحمّل بيانات المدرسة الحالية في الحقول.</summary>
    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        try
        {
            // A fresh context for this load only, disposed when the try block ends.
            await using var db = _dbFactory();
            var profile = _profileFactory(db);
            var school  = await profile.GetAsync(ct);
            // Falls back from the stored profile name to the signed-in session's school name, then
            // to an empty string, so a school with no profile row yet still shows a name.
            _schoolName.Text     = school?.Name               ?? _auth.Current?.SchoolName ?? "";
            _directorate.Text    = school?.EducationDirectorate ?? "";
            // The ministry number falls back to the session's school identifier when no profile is
            // stored.
            _ministryNumber.Text = school?.MinistryNumber     ?? _auth.Current?.SchoolId   ?? "";
            // The academic year is kept as a separate named setting, not as a field of the profile
            // record.
            _academicYear.Text   = await profile.GetSettingAsync("School.AcademicYear", ct) ?? "";
            ShowLogo(school?.Logo);
            // معلومة مرجعية من رخصة العقد: المدارس التي تشترك في هذه الخدمة.
            // مفلترة من الفراغات: رخصة قديمة قد تحمل اسماً فارغاً، وننبغي ألّا تُظهر فاصل "•" بلا شيء قبله/بعده.
            if (_licensedSchools is not null)
            {
                // The null-conditional covers the whole chain, so with no session the list is
                // empty and the zero-count message is shown. For names A, blank and B, the blank
                // is dropped and the text reads with a count of 2 and A • B.
                var all = _auth.Current?.AllSchools(DateTime.UtcNow)
                    .Select(x => x.SchoolName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? [];
                _licensedSchools.Text = all.Count switch
                {
                    0 => "لم تُقرأ المدارس المرخّصة بعد.",
                    1 => $"مرخّصة: {all[0]}",
                    _ => $"مرخّصة ({all.Count}): {string.Join(" • ", all)}",
                };
            }
        }
        catch (Exception ex) { Note("تعذّر تحميل بيانات المدرسة: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Six rows: four 40-pixel field rows, a 34-pixel licensed-schools line, and a save row taking
    /// the remaining height; the first column is a fixed 110 pixels for captions.
    /// </summary>
    private SrCard BuildSchoolCard()
    {
        var card = new SrCard { Title = "بيانات المدرسة", Subtitle = "تظهر في ترويسة كل تقرير", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 12) };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, BackColor = Color.Transparent };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 4; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));  // سطر المدارس المرخّصة
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // صف الحفظ

        AddField(grid, 0, "اسم المدرسة",      _schoolName);
        AddField(grid, 1, "إدارة التعليم",     _directorate);
        AddField(grid, 2, "الرقم الإحصائي",    _ministryNumber);
        AddField(grid, 3, "العام الدراسي",      _academicYear);
        // Placed in the value column of row 4 with no caption, so it lines up under the input
        // fields.
        _licensedSchools = new SrLabel { Role = SrTextRole.Caption, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
        grid.Controls.Add(_licensedSchools, 1, 4);

        var save = NewButton("حفظ البيانات", SrIcon.FloppyDisk);
        // The handler awaits the save method, which catches its own exceptions, so nothing escapes
        // into the UI event loop.
        save.Click += async (_, _) => await SaveSchoolAsync();
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        bar.Controls.Add(save);
        grid.Controls.Add(bar, 1, 5);

        card.Controls.Add(grid);
        return card;
    }

    /// <summary>
    /// Passes the raw field text to the profile service; a failed result is shown as a warning
    /// using the service's own error text, and only success gets the confirmation message.
    /// </summary>
    private async Task SaveSchoolAsync()
    {
        try
        {
            await using var db = _dbFactory();
            var result = await _profileFactory(db).SaveAsync(_schoolName.Text, _directorate.Text, _ministryNumber.Text, _academicYear.Text);
            if (result.IsFailure) { Note(result.Error, warning: true); return; }
            Note("حُفظت بيانات المدرسة. ستظهر في التقارير الجديدة.", success: true);
        }
        catch (Exception ex) { Note("تعذّر الحفظ: " + ex.Message, error: true); }
    }

    private SrCard BuildLogoCard()
    {
        var card = new SrCard { Title = "شعار المدرسة", Subtitle = "يظهر وسط ترويسة التقارير", Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 12), Padding = new Padding(14, 62, 14, 14) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.Transparent };
        var choose = NewButton("اختيار صورة", SrIcon.FolderOpen);
        var clear = NewButton("حذف", SrIcon.TrashCan, SrButtonVariant.Outline);
        choose.Click += async (_, _) => await ChooseLogoAsync();
        clear.Click += async (_, _) => await ClearLogoAsync();
        bar.Controls.Add(choose);
        bar.Controls.Add(clear);

        // Docking runs in reverse order of addition: the button bar takes the bottom first, the
        // size hint sits above it, and the preview fills the rest.
        card.Controls.Add(_logoPreview);
        card.Controls.Add(_logoHint);
        card.Controls.Add(bar);
        return card;
    }

    private async Task ChooseLogoAsync()
    {
        using var dialog = new OpenFileDialog { Filter = "ملفات الصور (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", Title = "اختر شعار المدرسة" };
        // Cancelling the file dialog returns without touching the database or the status line.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            await using var db = _dbFactory();
            var profile = _profileFactory(db);
            // The image conversion is handed over as a delegate, so the service stores the
            // converted PNG output rather than the original file bytes.
            var result  = await profile.SetLogoAsync(dialog.FileName, ImageProcessor.ResizeToPng);
            // A save failure opens a modal warning instead of writing to the status line.
            if (result.IsFailure) { SrDialog.Warning(FindForm(), "تعذّر حفظ الشعار", result.Error); return; }
            // Re-reads the profile so the preview shows the bytes actually stored after
            // conversion, not the chosen file.
            var school = await profile.GetAsync();
            ShowLogo(school?.Logo);
            // Recomputes the licensed-schools line with the same filtering and count rules used on
            // activation.
            if (_licensedSchools is not null)
            {
                var all = _auth.Current?.AllSchools(DateTime.UtcNow)
                    .Select(x => x.SchoolName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? [];
                _licensedSchools.Text = all.Count switch
                {
                    0 => "لم تُقرأ المدارس المرخّصة بعد.",
                    1 => $"مرخّصة: {all[0]}",
                    _ => $"مرخّصة ({all.Count}): {string.Join(" • ", all)}",
                };
            }
            Note("حُدِّث الشعار. سيظهر في التقارير الجديدة.", success: true);
        }
        catch (Exception ex) { Note("تعذّر حفظ الشعار: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Clears without asking for confirmation; on success the preview is emptied locally instead of
    /// re-reading the profile.
    /// </summary>
    private async Task ClearLogoAsync()
    {
        try
        {
            await using var db = _dbFactory();
            var result = await _profileFactory(db).ClearLogoAsync();
            if (result.IsFailure) { Note(result.Error, warning: true); return; }
            ShowLogo(null);
            Note("حُذف الشعار.", success: true);
        }
        catch (Exception ex) { Note("تعذّر الحذف: " + ex.Message, error: true); }
    }

    private void ShowLogo(byte[]? bytes)
    {
        // The previous image is disposed before it is replaced, so repeated loads do not keep old
        // bitmaps alive.
        _logoPreview.Image?.Dispose();
        _logoPreview.Image = ImageProcessor.FromBytes(bytes);
        // The size uses integer division: 51,200 bytes shows as 50 kilobytes, and anything under
        // 1,024 bytes shows as 0.
        _logoHint.Text     = _logoPreview.Image is null ? "لا يوجد شعار — اختر صورة PNG أو JPG" : $"{_logoPreview.Image.Width}×{_logoPreview.Image.Height} بكسل — {(bytes?.Length ?? 0) / 1024} كيلوبايت";
    }

    private SrCard BuildAppearanceCard()
    {
        var card = new SrCard { Title = "المظهر", Subtitle = "يُطبَّق فوراً بلا إعادة تشغيل", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 12) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, BackColor = Color.Transparent };
        var light = NewButton("فاتح", SrIcon.Palette, SrButtonVariant.Outline);
        var dark  = NewButton("داكن", SrIcon.Palette, SrButtonVariant.Outline);
        // The theme is applied immediately through the theme manager; this page stores no theme
        // value itself.
        light.Click += (_, _) => { ThemeManager.Apply(ThemeMode.Light); Note("طُبّق الوضع الفاتح.", success: true); };
        dark.Click  += (_, _) => { ThemeManager.Apply(ThemeMode.Dark);  Note("طُبّق الوضع الداكن.",  success: true); };
        bar.Controls.Add(light);
        bar.Controls.Add(dark);
        card.Controls.Add(bar);
        return card;
    }

    private SrCard BuildBackupCard()
    {
        var card = new SrCard { Title = "النسخ الاحتياطي", Subtitle = "النسخة تبقى مشفّرة، فيمكن حفظها على وسيط خارجي", Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 12) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, BackColor = Color.Transparent };
        var backup = NewButton("إنشاء نسخة", SrIcon.FloppyDisk);
        var folder = NewButton("مجلد البيانات", SrIcon.FolderOpen, SrButtonVariant.Outline);
        backup.Click += async (_, _) => await BackupAsync();
        folder.Click += (_, _) => OpenDataFolder();
        bar.Controls.Add(backup);
        bar.Controls.Add(folder);
        card.Controls.Add(bar);
        return card;
    }

    private async Task BackupAsync()
    {
        using var dialog = new FolderBrowserDialog { Description = "اختر مجلد حفظ النسخة الاحتياطية" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The backup target is the chosen folder, and on success the result value is passed to the
        // success dialog as its extra detail.
        var result = await _database.BackupAsync(dialog.SelectedPath);
        if (result.IsSuccess) SrDialog.Success(FindForm(), "اكتملت النسخة الاحتياطية", "حُفظت نسخة مشفّرة من قاعدة البيانات.", result.Value);
        else                  SrDialog.Error(FindForm(), "تعذّرت النسخة الاحتياطية", result.Error);
    }

    private void OpenDataFolder()
    {
        // Shell execution is required so a folder path opens in the system file browser; without
        // it the process start would try to run the path as a program.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = AppHost.DataDirectory, UseShellExecute = true }); }
        catch (Exception ex) { Note("تعذّر فتح المجلد: " + ex.Message, error: true); }
    }

    private SrCard BuildDiagnosticsCard()
    {
        var card = new SrCard { Title = "معلومات النظام", Dock = DockStyle.Fill, Padding = new Padding(16, 56, 16, 16) };
        var session = _auth.Current;
        // Each value is read once, while the constructor builds the card, so the connection state
        // and remaining offline days are not refreshed later. A missing day count displays as 0.
        var rows = new[]
        {
            ("إصدار التطبيق", AppHost.AppVersion),
            ("المعمارية", Environment.Is64BitProcess ? "64-بت" : "32-بت"),
            ("نظام التشغيل", Environment.OSVersion.VersionString),
            ("خط الواجهة", $"Sakkal Majalla — {AppFonts.PrimarySource}"),
            ("خط الأيقونات", SrIconRenderer.SourceName),
            ("خطوط التقارير", string.Join("، ", PriroNor.Reports.ReportService.RegisteredFonts.Select(Path.GetFileNameWithoutExtension))),
            ("جسر البصمة", _bridge.BridgeExists ? "موجود" : "مفقود — أعد التثبيت"),
            ("مجلد البيانات", AppHost.DataDirectory),
            ("قاعدة البيانات", _database.IsInitialized ? "مفتوحة ومشفّرة" : "غير مهيّأة"),
            ("المدرسة", session?.SchoolName ?? "—"),
            ("حالة الاتصال", session is null ? "—" : session.IsOffline ? $"دون اتصال — متبقٍ {_auth.OfflineDaysRemaining() ?? 0} يوماً" : "متصل"),
        };

        // One fixed 26-pixel row per entry, with auto-scroll so a short card can still show every
        // row.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows.Length, AutoScroll = true, BackColor = Color.Transparent };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            grid.Controls.Add(new SrLabel { Text = rows[i].Item1, Role = SrTextRole.Body,       Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight }, 0, i);
            grid.Controls.Add(new SrLabel { Text = rows[i].Item2, Role = SrTextRole.BodyStrong, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight }, 1, i);
        }
        card.Controls.Add(grid);
        return card;
    }

    private static SrTextBox NewBox(string placeholder) =>
        new() { PlaceholderText = placeholder, Dock = DockStyle.Fill, Height = 34, Margin = new Padding(0, 4, 8, 4) };

    private static void AddField(TableLayoutPanel grid, int row, string caption, Control control)
    {
        grid.Controls.Add(new SrLabel { Text = caption, Role = SrTextRole.Body, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight }, 0, row);
        grid.Controls.Add(control, 1, row);
    }

    private static SrButton NewButton(string text, SrIcon glyph, SrButtonVariant variant = SrButtonVariant.Filled)
    {
        var b = new SrButton { Text = text, Glyph = glyph, Variant = variant };
        // Filled buttons get the primary accent and every other variant gets the neutral accent.
        b.Role = variant == SrButtonVariant.Filled ? AccentRole.Primary : AccentRole.Neutral;
        b.Height = 38; b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Padding = new Padding(16, 0, 16, 0); b.Margin = new Padding(0, 0, 8, 0);
        return b;
    }

    /// <summary>
    /// Colour precedence is error, then warning, then success; a call with no flags uses the
    /// secondary text colour.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? ThemeManager.Current.Danger : warning ? ThemeManager.Current.Warning : success ? ThemeManager.Current.Success : ThemeManager.Current.TextSecondary;
    }

    protected override void Dispose(bool disposing)
    {
        // PictureBox does not dispose its Image, so the last logo bitmap is released here before
        // the base class disposes the child controls.
        if (disposing) _logoPreview.Image?.Dispose();
        base.Dispose(disposing);
    }
}
