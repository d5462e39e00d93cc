/*
 * A sign-in dialog. The login button runs SignInAsync, which first authenticates with the typed
 * number, the password and a device id. It then opens the local database for the school id that
 * the server returned and seeds the behavior catalog through a fresh context. Only after all of
 * that does it store the session and close with DialogResult.OK. Each step shows progress in
 * lblMessage, and any failure or exception shows an error and leaves the dialog open. The session
 * store prefills the user name on load, and it is cleared after a successful sign-in when
 * "remember" is unchecked.
 */
using System.ComponentModel;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Modern;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Behavior;

namespace PriroNor.App.Views;

/// <summary>
/// Standalone sign-in gate, two-shell style: a brand panel (school logo,
/// name, tagline) beside a form panel. On a successful server sign-in it
/// opens the school's local database, seeds the behavior catalog, and
/// reports success so the caller can open the main window.
/// </summary>
public class LoginForm : SrForm
{
    /// <summary>
    /// These are nullable because the parameterless constructor passes null for all three services.
    /// </summary>
    private readonly AuthService? _auth;
    private readonly DatabaseBootstrapper? _database;
    private readonly ISessionStore? _sessionStore;
    /// <summary>
    /// Set and cleared only by SetBusy, and used to stop a second sign-in from starting while one
    /// is awaiting.
    /// </summary>
    private bool _busy;

    private IContainer? components;
    private TableLayoutPanel rootLayout = null!;
    private Panel brandPanel = null!;
    private PictureBox brandLogo = null!;
    private Panel formPanel = null!;
    private SrLabel lblBrand = null!;
    private SrLabel lblTagline = null!;
    private SrLabel lblTitle = null!;
    private SrLabel lblSubtitle = null!;
    private SrLabel lblUserCaption = null!;
    private SrTextBox txtUser = null!;
    private SrLabel lblPasswordCaption = null!;
    private SrTextBox txtPassword = null!;
    private SrButton btnLogin = null!;
    private SrLabel lblMessage = null!;
    private SrLabel lblVersion = null!;
    private CheckBox chkRemember = null!;

    /// <summary>Parameterless ctor kept for the designer / visual-tester path.</summary>
    public LoginForm() : this(null, null, null) { }

    public LoginForm(AuthService? auth, DatabaseBootstrapper? database, ISessionStore? sessionStore)
    {
        _auth = auth;
        _database = database;
        _sessionStore = sessionStore;

        // Must run before the next two lines, which touch lblVersion and the themed panels.
        InitializeComponent();
        lblVersion.Text = $"الإصدار {AppHost.AppVersion}";
        ApplyTheme(ThemeManager.Current);
    }

    /// <summary>The login result, available on a successful dialog close.</summary>
    public UserSession? Session { get; private set; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // With no store, which is the designer path, focus is left to the default.
        if (_sessionStore == null) return;

        // Remembered school: prefill the number and start on the password.
        var remembered = _sessionStore.Load();
        if (remembered != null)
        {
            txtUser.Text = remembered.UserName;
            ActiveControl = txtPassword;
        }
        else
        {
            ActiveControl = txtUser;
        }
    }

    /// <summary>
    /// This async void handler only awaits SignInAsync, which catches every exception itself, so
    /// nothing escapes to the message loop.
    /// </summary>
    private async void OnLoginClicked(object? sender, EventArgs e) => await SignInAsync();

    private async Task SignInAsync()
    {
        // A second click or Enter press during an in-flight sign-in returns here without side
        // effects.
        if (_busy) return;
        ClearMessage();
        SetBusy(true);
        try
        {
            var deviceId = DeviceIdentity.Get(AppHost.DataDirectory);
            lblMessage.Text = "التحقق من بيانات الدخول…";
            var result = await _auth!.SignInAsync(txtUser.Text, txtPassword.Text, deviceId, AppHost.AppVersion);
            if (result.IsFailure)
            {
                ShowError(result.Error);
                // On rejection only the password is cleared; the number stays so the user can
                // retype just the password.
                txtPassword.Text = string.Empty;
                txtPassword.Focus();
                return;
            }

            var session = result.Value;

            lblMessage.Text = "فتح قاعدة البيانات المشفرة وتحديثها…";
            // The database is chosen by the server-reported SchoolId, not by the raw text in
            // txtUser.
            var init = await _database!.InitializeAsync(session.SchoolId);
            if (init.IsFailure)
            {
                // A database left unreadable (key lost, or a wrong-school
                // restore) must not brick this school: offer a reset that
                // sets the old files aside and rebuilds an empty database —
                // never silently, and never deleting the set-aside copy.
                if (init.ErrorCode == "DB_KEY_MISMATCH" && _database.UnreadableDatabasePath != null)
                {
                    if (!SrDialog.Confirm(
                            this,
                            "قاعدة بيانات غير قابلة للفتح",
                            init.Error,
                            "سيُنقل الملف جانباً باسم جديد (لن يُحذف) وتُنشأ قاعدة فارغة، ثم تستورد كشوف نور من جديد. هل تتابع؟",
                            danger: true))
                        return;
                    var reset = _database.SetAsideUnreadableDatabase();
                    if (reset.IsFailure)
                    {
                        ShowError(reset.Error);
                        return;
                    }
                    // After the set-aside there is exactly one retry, and if it still fails the
                    // error is shown with no further reset offered.
                    init = await _database.InitializeAsync(session.SchoolId);
                    if (init.IsFailure)
                    {
                        ShowError(init.Error);
                        return;
                    }
                }
                else
                {
                    ShowError(init.Error);
                    return;
                }
            }

            lblMessage.Text = "تجهيز قواعد السلوك…";
            // The context is disposed before the dialog closes, so the caller gets no open context
            // from this form.
            await using (var db = _database.CreateContext())
            {
                var seeded = await new BehaviorSeeder(db).EnsureInitializedAsync();
                if (seeded.IsFailure)
                {
                    ShowError(seeded.Error);
                    return;
                }
            }

            // This form never saves to the store; it only clears it here, and only when the user
            // unchecked the box, which starts checked.
            if (!chkRemember.Checked)
                _sessionStore!.Clear();

            // Session is assigned before DialogResult, so a caller reading it after ShowDialog
            // returns OK always finds it set.
            Session = session;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            ShowError($"حدث خطأ غير متوقّع: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        btnLogin.Enabled = !busy;
        btnLogin.Text = busy ? "جارٍ التحقّق…" : "دخول";
        txtUser.Enabled = !busy;
        txtPassword.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    private void ClearMessage()
    {
        lblMessage.Text = string.Empty;
        // Restores the neutral color, because ShowError turns it to Danger.
        lblMessage.ForeColor = ThemeManager.Current.TextSecondary;
        txtUser.ErrorMessage = null;
        txtPassword.ErrorMessage = null;
    }

    private void ShowError(string message)
    {
        lblMessage.Text = message;
        lblMessage.ForeColor = ThemeManager.Current.Danger;
    }

    public override void ApplyTheme(AppTheme theme)
    {
        base.ApplyTheme(theme);
        // Returns when the controls do not exist yet, for example if this is called before
        // InitializeComponent has run.
        if (brandPanel == null) return; // designer / pre-init
        brandPanel.BackColor = theme.SidebarBackground;
        formPanel.BackColor = theme.Surface;
        lblBrand.ForeColor = System.Drawing.Color.White;
        lblTagline.ForeColor = System.Drawing.Color.FromArgb(0xA5, 0xB4, 0xC4);
        // Only an empty message gets the neutral color, so a red error stays red across a theme
        // change.
        if (string.IsNullOrEmpty(lblMessage.Text))
            lblMessage.ForeColor = theme.TextSecondary;
    }

    protected override void Dispose(bool disposing)
    {
        // The logo image from RJTheme.LoadLogo is not owned by components, so it is disposed
        // explicitly here.
        if (disposing)
            brandLogo?.Image?.Dispose();
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Top-docked children stack in reverse order of Controls.Add, with the last added on top. That
    /// is why lblTitle is added last and lblVersion first, which then docks to the bottom instead.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        rootLayout = new TableLayoutPanel();
        brandPanel = new Panel();
        brandLogo = new PictureBox();
        formPanel = new Panel();
        lblBrand = new SrLabel();
        lblTagline = new SrLabel();
        lblTitle = new SrLabel();
        lblSubtitle = new SrLabel();
        lblUserCaption = new SrLabel();
        txtUser = new SrTextBox();
        lblPasswordCaption = new SrLabel();
        txtPassword = new SrTextBox();
        btnLogin = new SrButton();
        lblMessage = new SrLabel();
        lblVersion = new SrLabel();
        chkRemember = new CheckBox();

        rootLayout.SuspendLayout();
        brandPanel.SuspendLayout();
        formPanel.SuspendLayout();
        SuspendLayout();

        // ── Root: brand panel (start side) | form panel ──
        rootLayout.Dock = DockStyle.Fill;
        rootLayout.ColumnCount = 2;
        rootLayout.RowCount = 1;
        rootLayout.Margin = new Padding(0);
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
        rootLayout.Controls.Add(brandPanel, 0, 0);
        rootLayout.Controls.Add(formPanel, 1, 0);

        // ── Brand panel ──
        brandPanel.Dock = DockStyle.Fill;
        brandPanel.Margin = Padding.Empty;
        brandPanel.Padding = new Padding(40);
        brandLogo.Image = RJTheme.LoadLogo();
        brandLogo.SizeMode = PictureBoxSizeMode.Zoom;
        brandLogo.Dock = DockStyle.Top;
        brandLogo.Height = 180;
        brandPanel.Controls.Add(lblTagline);
        brandPanel.Controls.Add(lblBrand);
        brandPanel.Controls.Add(brandLogo);

        lblBrand.Text = "راصد نور";
        lblBrand.Role = SrTextRole.SectionTitle;
        lblBrand.UseThemeColor = false;
        lblBrand.AutoSize = false;
        lblBrand.Dock = DockStyle.Top;
        lblBrand.Height = 48;
        lblBrand.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        lblTagline.Text = "نظام إدارة الرصد واللجان والحضور للمدارس";
        lblTagline.Role = SrTextRole.SecondaryText;
        lblTagline.UseThemeColor = false;
        lblTagline.AutoSize = false;
        lblTagline.Dock = DockStyle.Top;
        lblTagline.Height = 32;
        lblTagline.TextAlign = System.Drawing.ContentAlignment.TopLeft;

        // ── Form panel ──
        formPanel.Dock = DockStyle.Fill;
        formPanel.Margin = Padding.Empty;
        formPanel.Padding = new Padding(32, 20, 32, 20);
        formPanel.Controls.Add(lblVersion);
        formPanel.Controls.Add(lblMessage);
        formPanel.Controls.Add(btnLogin);
        formPanel.Controls.Add(chkRemember);
        formPanel.Controls.Add(txtPassword);
        formPanel.Controls.Add(lblPasswordCaption);
        formPanel.Controls.Add(txtUser);
        formPanel.Controls.Add(lblUserCaption);
        formPanel.Controls.Add(lblSubtitle);
        formPanel.Controls.Add(lblTitle);

        lblTitle.Text = "تسجيل الدخول";
        lblTitle.Role = SrTextRole.SectionTitle;
        lblTitle.AutoSize = false;
        lblTitle.Dock = DockStyle.Top;
        lblTitle.Height = 40;
        lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        lblSubtitle.Text = "ادخل الرقم الإحصائي للمدرسة وكلمة المرور";
        lblSubtitle.Role = SrTextRole.Muted;
        lblSubtitle.AutoSize = false;
        lblSubtitle.Dock = DockStyle.Top;
        lblSubtitle.Height = 34;
        lblSubtitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        lblUserCaption.Text = "الرقم الإحصائي للمدرسة";
        lblUserCaption.Role = SrTextRole.FieldLabel;
        lblUserCaption.AutoSize = false;
        lblUserCaption.Dock = DockStyle.Top;
        lblUserCaption.Height = 26;
        lblUserCaption.TextAlign = System.Drawing.ContentAlignment.BottomLeft;

        txtUser.Dock = DockStyle.Top;
        txtUser.Height = 42;
        txtUser.Margin = new Padding(0, 0, 0, 8);
        txtUser.PlaceholderText = "مثال: 123456789";
        txtUser.MaxLength = 32;

        lblPasswordCaption.Text = "كلمة المرور";
        lblPasswordCaption.Role = SrTextRole.FieldLabel;
        lblPasswordCaption.AutoSize = false;
        lblPasswordCaption.Dock = DockStyle.Top;
        lblPasswordCaption.Height = 30;
        lblPasswordCaption.TextAlign = System.Drawing.ContentAlignment.BottomLeft;

        txtPassword.Dock = DockStyle.Top;
        txtPassword.Height = 42;
        txtPassword.UseSystemPasswordChar = true;
        txtPassword.MaxLength = 128;

        chkRemember.Text = "تذكّر هذه المدرسة على هذا الجهاز";
        chkRemember.Dock = DockStyle.Top;
        chkRemember.Height = 40;
        chkRemember.Checked = true;
        chkRemember.AutoSize = false;
        chkRemember.Padding = new Padding(0, 10, 0, 0);

        btnLogin.Text = "دخول";
        btnLogin.Glyph = SrIcon.Lock;
        btnLogin.Role = AccentRole.Primary;
        btnLogin.Dock = DockStyle.Top;
        btnLogin.Height = 46;
        btnLogin.Margin = new Padding(0, 6, 0, 0);
        btnLogin.Click += OnLoginClicked;

        lblMessage.Text = string.Empty;
        lblMessage.Role = SrTextRole.Muted;
        lblMessage.UseThemeColor = false;
        lblMessage.AutoSize = false;
        lblMessage.Dock = DockStyle.Top;
        lblMessage.Height = 54;
        lblMessage.Padding = new Padding(0, 10, 0, 0);
        lblMessage.TextAlign = System.Drawing.ContentAlignment.TopLeft;

        lblVersion.Role = SrTextRole.Muted;
        lblVersion.AutoSize = false;
        lblVersion.Dock = DockStyle.Bottom;
        lblVersion.Height = 24;
        lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        ContentPanel.Controls.Add(rootLayout);
        Text = "راصد نور — تسجيل الدخول";
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        AutoFitToScreen = true;
        DisplayMaximizeButton = false;
        Resizable = false;
        LogicalMinimumSize = new System.Drawing.Size(640, 480);
        LogicalIdealSize = new System.Drawing.Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(880, 540);
        AcceptButton = btnLogin;

        rootLayout.ResumeLayout(false);
        brandPanel.ResumeLayout(false);
        formPanel.ResumeLayout(false);
        ResumeLayout(false);
    }
}
