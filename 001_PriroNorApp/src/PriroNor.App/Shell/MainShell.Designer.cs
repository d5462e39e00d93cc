namespace PriroNor.App.Shell;

public partial class MainShell {
    private System.ComponentModel.IContainer components = null;

    // ── Sidebar groups ──
    private PriroNor.Controls.RJNavGroup groupStudents = null!;
    private PriroNor.Controls.RJNavGroup groupEducation = null!;
    private PriroNor.Controls.RJNavGroup groupCommittees = null!;
    private PriroNor.Controls.RJNavGroup groupOmr = null!;
    private PriroNor.Controls.RJNavGroup groupReports = null!;
    private PriroNor.Controls.RJNavGroup groupBehavior = null!;
    private PriroNor.Controls.RJNavGroup groupAttendance = null!;
    private PriroNor.Controls.RJNavGroup groupSettings = null!;
    private System.Windows.Forms.PictureBox brandLogo = null!;

    // ── Sidebar ──
    private System.Windows.Forms.Panel sidebar = null!;
    private System.Windows.Forms.Panel sidebarHeader = null!;
    private System.Windows.Forms.FlowLayoutPanel navItems = null!;
    private System.Windows.Forms.Panel sidebarFooter = null!;
    private PriroNor.Controls.SrNavButton navDashboard = null!;
    private PriroNor.Controls.SrNavButton navStudents = null!;
    private PriroNor.Controls.SrNavButton navWithdrawn = null!;
    private PriroNor.Controls.SrNavButton navViolations = null!;
    private PriroNor.Controls.SrNavButton navBehaviorSettings = null!;
    private PriroNor.Controls.SrNavButton navBehaviorForms = null!;
    private PriroNor.Controls.SrNavButton navSmsSettings = null!;
    private PriroNor.Controls.SrNavButton navImport = null!;
    private PriroNor.Controls.SrNavButton navCommittees = null!;
    private PriroNor.Controls.SrNavButton navSubjects = null!;
    private PriroNor.Controls.SrNavButton navTeachers = null!;
    private PriroNor.Controls.SrNavButton navTimetable = null!;
    private PriroNor.Controls.SrNavButton navNoorGrades = null!;
    private PriroNor.Controls.SrNavButton navAttendance = null!;
    private PriroNor.Controls.SrNavButton navDevices = null!;
    private PriroNor.Controls.SrNavButton navReports = null!;
    private PriroNor.Controls.SrNavButton navOmrPrint = null!;
    private PriroNor.Controls.SrNavButton navSettings = null!;
    private PriroNor.Controls.SrLabel lblAppName = null!;
    private PriroNor.Controls.SrLabel lblSchoolName = null!;

    // ── Header ──
    private System.Windows.Forms.Panel header = null!;
    private PriroNor.Controls.SrLabel lblPageTitle = null!;
    private PriroNor.Controls.SrLabel lblPageDescription = null!;
    private PriroNor.Controls.SrButton btnToggleSidebar = null!;
    private PriroNor.Controls.SrButton btnToggleTheme = null!;
    private PriroNor.Controls.SrLabel lblConnectionState = null!;

    // ── Body / Status ──
    private System.Windows.Forms.Panel content = null!;
    private System.Windows.Forms.Panel statusBar = null!;
    private PriroNor.Controls.SrLabel lblStatus = null!;
    private System.Windows.Forms.TableLayoutPanel rootLayout = null!;
    private PriroNor.Controls.Layout.ResponsiveWatcher responsiveWatcher = null!;
    private readonly System.Func<string, PriroNor.Controls.Forms.SrPage> _pageFactory = null!;
    private PriroNor.Controls.Forms.SrPage? _activePage;
    private bool _sidebarCollapsed;
    private string? _expandedGroup;

    protected override void Dispose(bool disposing) {
        if (disposing) {
            brandLogo?.Image?.Dispose();
        }

        if (disposing && (components != null)) {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent() {
        components = new System.ComponentModel.Container();

        rootLayout = new System.Windows.Forms.TableLayoutPanel();
        sidebar = new System.Windows.Forms.Panel();
        sidebarHeader = new System.Windows.Forms.Panel();
        navItems = new System.Windows.Forms.FlowLayoutPanel();
        sidebarFooter = new System.Windows.Forms.Panel();
        header = new System.Windows.Forms.Panel();
        content = new System.Windows.Forms.Panel();
        statusBar = new System.Windows.Forms.Panel();
        lblAppName = new PriroNor.Controls.SrLabel();
        lblSchoolName = new PriroNor.Controls.SrLabel();
        lblPageTitle = new PriroNor.Controls.SrLabel();
        lblPageDescription = new PriroNor.Controls.SrLabel();
        lblConnectionState = new PriroNor.Controls.SrLabel();
        lblStatus = new PriroNor.Controls.SrLabel();
        btnToggleSidebar = new PriroNor.Controls.SrButton();
        btnToggleTheme = new PriroNor.Controls.SrButton();
        navDashboard = new PriroNor.Controls.SrNavButton();
        navStudents = new PriroNor.Controls.SrNavButton();
        navWithdrawn = new PriroNor.Controls.SrNavButton();
        navViolations = new PriroNor.Controls.SrNavButton();
        navBehaviorSettings = new PriroNor.Controls.SrNavButton();
        navBehaviorForms = new PriroNor.Controls.SrNavButton();
        navSmsSettings = new PriroNor.Controls.SrNavButton();
        navImport = new PriroNor.Controls.SrNavButton();
        navCommittees = new PriroNor.Controls.SrNavButton();
        navSubjects = new PriroNor.Controls.SrNavButton();
        navTeachers = new PriroNor.Controls.SrNavButton();
        navTimetable = new PriroNor.Controls.SrNavButton();
        navNoorGrades = new PriroNor.Controls.SrNavButton();
        navAttendance = new PriroNor.Controls.SrNavButton();
        navDevices = new PriroNor.Controls.SrNavButton();
        navReports = new PriroNor.Controls.SrNavButton();
        navOmrPrint = new PriroNor.Controls.SrNavButton();
        navSettings = new PriroNor.Controls.SrNavButton();
        groupStudents = new PriroNor.Controls.RJNavGroup();
        groupEducation = new PriroNor.Controls.RJNavGroup();
        groupCommittees = new PriroNor.Controls.RJNavGroup();
        groupOmr = new PriroNor.Controls.RJNavGroup();
        groupReports = new PriroNor.Controls.RJNavGroup();
        groupBehavior = new PriroNor.Controls.RJNavGroup();
        groupAttendance = new PriroNor.Controls.RJNavGroup();
        groupSettings = new PriroNor.Controls.RJNavGroup();
        brandLogo = new System.Windows.Forms.PictureBox();
        responsiveWatcher = new PriroNor.Controls.Layout.ResponsiveWatcher();
        rootLayout.SuspendLayout();
        sidebar.SuspendLayout();
        header.SuspendLayout();
        statusBar.SuspendLayout();
        SuspendLayout();

        // ── rootLayout ──
        rootLayout.ColumnCount = 2;
        rootLayout.RowCount = 3;
        rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        rootLayout.Margin = new System.Windows.Forms.Padding(0);
        rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 244F));
        rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 72F));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
        rootLayout.Controls.Add(sidebar, 0, 0);
        rootLayout.SetRowSpan(sidebar, 3);
        rootLayout.Controls.Add(header, 1, 0);
        rootLayout.Controls.Add(content, 1, 1);
        rootLayout.Controls.Add(statusBar, 1, 2);

        // ── sidebar ──
        sidebar.Dock = System.Windows.Forms.DockStyle.Fill;
        sidebar.Margin = new System.Windows.Forms.Padding(0);
        sidebar.Controls.Add(navItems);
        sidebar.Controls.Add(sidebarFooter);
        sidebar.Controls.Add(sidebarHeader);

        sidebarHeader.Dock = System.Windows.Forms.DockStyle.Top;
        sidebarHeader.Height = 132;
        sidebarHeader.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        sidebarHeader.Controls.Add(lblSchoolName);
        sidebarHeader.Controls.Add(lblAppName);

        lblAppName.Text = "راصد نور";
        lblAppName.Role = PriroNor.Controls.SrTextRole.Title;
        lblAppName.UseThemeColor = false;
        lblAppName.Dock = System.Windows.Forms.DockStyle.Top;
        lblAppName.AutoSize = false;
        lblAppName.Height = 32;
        lblAppName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        lblSchoolName.Text = "";
        lblSchoolName.Role = PriroNor.Controls.SrTextRole.Caption;
        lblSchoolName.UseThemeColor = false;
        lblSchoolName.Dock = System.Windows.Forms.DockStyle.Top;
        lblSchoolName.AutoSize = false;
        lblSchoolName.Height = 28;
        lblSchoolName.TextAlign = System.Drawing.ContentAlignment.TopLeft;

        // ── navItems ──
        navItems.Dock = System.Windows.Forms.DockStyle.Fill;
        navItems.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
        navItems.WrapContents = false;
        navItems.AutoScroll = true;
        navItems.Padding = new System.Windows.Forms.Padding(4, 8, 4, 8);

        ConfigureNav(navDashboard, "الرئيسية", "dashboard", PriroNor.Controls.Theming.SrIcon.Dashboard);
        ConfigureNav(navStudents, "الطلاب", "students", PriroNor.Controls.Theming.SrIcon.StudentGroup);
        ConfigureNav(navWithdrawn, "المطويّ قيدهم", "withdrawn", PriroNor.Controls.Theming.SrIcon.PersonOff);
        ConfigureNav(navImport, "استيراد من نور", "import", PriroNor.Controls.Theming.SrIcon.CloudArrowDown);
        ConfigureNav(navCommittees, "اللجان والقاعات", "committees", PriroNor.Controls.Theming.SrIcon.Building);
        ConfigureNav(navSubjects, "المواد", "subjects", PriroNor.Controls.Theming.SrIcon.BookOpen);
        ConfigureNav(navTeachers, "المعلّمون", "teachers", PriroNor.Controls.Theming.SrIcon.ChalkboardUser);
        ConfigureNav(navViolations, "المخالفات السلوكية", "violations", PriroNor.Controls.Theming.SrIcon.ExclamationTriangle);
        ConfigureNav(navBehaviorSettings, "إعدادات المخالفات", "behaviorsettings", PriroNor.Controls.Theming.SrIcon.Gear);
        ConfigureNav(navBehaviorForms, "نماذج السلوك", "behaviorforms", PriroNor.Controls.Theming.SrIcon.FileCircle);
        ConfigureNav(navSmsSettings, "إعدادات الرسائل", "smssettings", PriroNor.Controls.Theming.SrIcon.ChalkboardUser);
        ConfigureNav(navTimetable, "جدول الحصص", "timetable", PriroNor.Controls.Theming.SrIcon.CalendarDays);
        ConfigureNav(navNoorGrades, "رصد الدرجات", "noorgrades", PriroNor.Controls.Theming.SrIcon.ChartLine);
        ConfigureNav(navAttendance, "الحضور والانصراف", "attendance", PriroNor.Controls.Theming.SrIcon.Person);
        ConfigureNav(navDevices, "أجهزة البصمة", "devices", PriroNor.Controls.Theming.SrIcon.Wifi);
        ConfigureNav(navReports, "التقارير", "reports", PriroNor.Controls.Theming.SrIcon.ChartColumn);
        ConfigureNav(navOmrPrint, "التصحيح الآلي", "omrprint", PriroNor.Controls.Theming.SrIcon.BookOpen);
        ConfigureNav(navSettings, "الإعدادات", "settings", PriroNor.Controls.Theming.SrIcon.Gear);

        navItems.Controls.Add(navDashboard);

        groupStudents.Text = "الطلاب";
        groupStudents.GroupKey = "students";
        groupStudents.Glyph = PriroNor.Controls.Theming.SrIcon.StudentGroup;
        groupStudents.ItemsPanel.Controls.Add(navStudents);
        groupStudents.ItemsPanel.Controls.Add(navImport);
        groupStudents.ItemsPanel.Controls.Add(navWithdrawn);
        groupStudents.ExpandedChanged += OnGroupExpanded;
        groupStudents.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupStudents);

        groupEducation.Text = "التعليم";
        groupEducation.GroupKey = "education";
        groupEducation.Glyph = PriroNor.Controls.Theming.SrIcon.Book;
        groupEducation.ItemsPanel.Controls.Add(navSubjects);
        groupEducation.ItemsPanel.Controls.Add(navTeachers);
        groupEducation.ItemsPanel.Controls.Add(navTimetable);
        groupEducation.ExpandedChanged += OnGroupExpanded;
        groupEducation.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupEducation);

        groupCommittees.Text = "اللجان";
        groupCommittees.GroupKey = "committees";
        groupCommittees.Glyph = PriroNor.Controls.Theming.SrIcon.Building;
        groupCommittees.ItemsPanel.Controls.Add(navCommittees);
        groupCommittees.ExpandedChanged += OnGroupExpanded;
        groupCommittees.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupCommittees);
        
        groupOmr.Text = "التصحيح الآلي";
        groupOmr.GroupKey = "omr";
        groupOmr.Glyph = PriroNor.Controls.Theming.SrIcon.BookOpen;
        groupOmr.ItemsPanel.Controls.Add(navOmrPrint);
        groupOmr.ItemsPanel.Controls.Add(navNoorGrades);
        groupOmr.ExpandedChanged += OnGroupExpanded;
        groupOmr.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupOmr);

        groupReports.Text = "التقارير";
        groupReports.GroupKey = "reports";
        groupReports.Glyph = PriroNor.Controls.Theming.SrIcon.ChartColumn;
        groupReports.ItemsPanel.Controls.Add(navReports);
        groupReports.ExpandedChanged += OnGroupExpanded;
        groupReports.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupReports);

        groupBehavior.Text = "المخالفات السلوكية";
        groupBehavior.GroupKey = "behavior";
        groupBehavior.Glyph = PriroNor.Controls.Theming.SrIcon.ExclamationTriangle;
        groupBehavior.ItemsPanel.Controls.Add(navViolations);
        groupBehavior.ItemsPanel.Controls.Add(navBehaviorForms);
        groupBehavior.ItemsPanel.Controls.Add(navBehaviorSettings);
        groupBehavior.ExpandedChanged += OnGroupExpanded;
        groupBehavior.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupBehavior);

        groupAttendance.Text = "الغياب والحضور";
        groupAttendance.GroupKey = "attendance";
        groupAttendance.Glyph = PriroNor.Controls.Theming.SrIcon.Person;
        groupAttendance.ItemsPanel.Controls.Add(navAttendance);
        groupAttendance.ItemsPanel.Controls.Add(navDevices);
        groupAttendance.ExpandedChanged += OnGroupExpanded;
        groupAttendance.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupAttendance);

        groupSettings.Text = "الإعدادات";
        groupSettings.GroupKey = "settings";
        groupSettings.Glyph = PriroNor.Controls.Theming.SrIcon.Gear;
        groupSettings.ItemsPanel.Controls.Add(navSettings);
        groupSettings.ItemsPanel.Controls.Add(navSmsSettings);
        groupSettings.ExpandedChanged += OnGroupExpanded;
        groupSettings.ExpandSidebarRequested += OnExpandSidebarRequested;
        navItems.Controls.Add(groupSettings);

        brandLogo.Image = PriroNor.Controls.Modern.RJTheme.LoadLogo();
        brandLogo.Dock = System.Windows.Forms.DockStyle.Top;
        brandLogo.Height = 48;
        brandLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        sidebarHeader.Controls.Add(brandLogo);

        sidebarFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
        sidebarFooter.Height = 52;
        sidebarFooter.Padding = new System.Windows.Forms.Padding(12, 8, 12, 12);
        sidebarFooter.Controls.Add(lblConnectionState);

        lblConnectionState.Dock = System.Windows.Forms.DockStyle.Fill;
        lblConnectionState.Role = PriroNor.Controls.SrTextRole.Caption;
        lblConnectionState.UseThemeColor = false;
        lblConnectionState.AutoSize = false;
        lblConnectionState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        // ── header ──
        header.Dock = System.Windows.Forms.DockStyle.Fill;
        header.Margin = new System.Windows.Forms.Padding(0);
        header.Padding = new System.Windows.Forms.Padding(24, 12, 24, 12);
        header.Controls.Add(lblPageDescription);
        header.Controls.Add(lblPageTitle);
        header.Controls.Add(btnToggleTheme);
        header.Controls.Add(btnToggleSidebar);

        lblPageTitle.Text = "الرئيسية";
        lblPageTitle.Role = PriroNor.Controls.SrTextRole.Headline;
        lblPageTitle.Dock = System.Windows.Forms.DockStyle.Top;
        lblPageTitle.AutoSize = false;
        lblPageTitle.Height = 30;
        lblPageTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        lblPageDescription.Text = "";
        lblPageDescription.Role = PriroNor.Controls.SrTextRole.Caption;
        lblPageDescription.Dock = System.Windows.Forms.DockStyle.Top;
        lblPageDescription.AutoSize = false;
        lblPageDescription.Height = 20;
        lblPageDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        btnToggleSidebar.Text = "";
        btnToggleSidebar.Glyph = PriroNor.Controls.Theming.SrIcon.Bars;
        btnToggleSidebar.IconSize = 16;
        btnToggleSidebar.Variant = PriroNor.Controls.SrButtonVariant.Outline;
        btnToggleSidebar.Role = PriroNor.Controls.Theming.AccentRole.Neutral;
        btnToggleSidebar.Dock = System.Windows.Forms.DockStyle.Left;
        btnToggleSidebar.Width = 44;
        btnToggleSidebar.Click += OnToggleSidebar;

        btnToggleTheme.Text = "";
        btnToggleTheme.Glyph = PriroNor.Controls.Theming.SrIcon.CircleHalfStroke;
        btnToggleTheme.IconSize = 16;
        btnToggleTheme.Variant = PriroNor.Controls.SrButtonVariant.Outline;
        btnToggleTheme.Role = PriroNor.Controls.Theming.AccentRole.Neutral;
        btnToggleTheme.Dock = System.Windows.Forms.DockStyle.Left;
        btnToggleTheme.Width = 44;
        btnToggleTheme.Click += OnToggleTheme;

        // ── content / statusBar ──
        content.Dock = System.Windows.Forms.DockStyle.Fill;
        content.Margin = new System.Windows.Forms.Padding(0);

        statusBar.Dock = System.Windows.Forms.DockStyle.Fill;
        statusBar.Margin = new System.Windows.Forms.Padding(0);
        statusBar.Padding = new System.Windows.Forms.Padding(24, 0, 24, 0);
        statusBar.Controls.Add(lblStatus);

        lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
        lblStatus.Role = PriroNor.Controls.SrTextRole.Caption;
        lblStatus.AutoSize = false;
        lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        // ── responsiveWatcher ──
        responsiveWatcher.BreakpointChanged += OnBreakpointChanged;

        // ── MainShell ──
        ContentPanel.Controls.Add(rootLayout);
        Text = "راصد نور — PriroNor";
        LogicalMinimumSize = new System.Drawing.Size(1024, 640);
        LogicalIdealSize = new System.Drawing.Size(1440, 900);
        rootLayout.ResumeLayout(false);
        sidebar.ResumeLayout(false);
        header.ResumeLayout(false);
        statusBar.ResumeLayout(false);
        ResumeLayout(false);
    }

    private void ConfigureNav(PriroNor.Controls.SrNavButton button, string text, string key,
        PriroNor.Controls.Theming.SrIcon glyph) {
        button.Text = text;
        button.ScreenKey = key;
        button.Glyph = glyph;
        button.Width = 228;
        button.Height = 38;
        button.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
        button.Click += OnNavClicked;
    }

    #endregion
}
