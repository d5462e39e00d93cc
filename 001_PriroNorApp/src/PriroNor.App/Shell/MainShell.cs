/*
 * Hosts the app's screens in one window and switches between them by string key. Navigate asks the
 * injected factory for a page once per key, caches it, keeps earlier pages in the content panel
 * but hidden, then updates the header text, the sidebar highlight and the page's async activation.
 * Sidebar state (collapsed or not, which group is open) lives in two fields shared by the toggle,
 * breakpoint and group handlers. It is read from ShellPreferences in the constructor and OnLoad
 * and saved back on close together with the theme mode.
 */
using System.ComponentModel;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Layout;
using PriroNor.Controls.Theming;

namespace PriroNor.App.Shell;

/// <summary>
/// النافذة الرئيسية: شريط جانبي للتنقّل، ورأس، ومنطقة محتوى، وشريط حالة.
/// </summary>
public partial class MainShell: SrForm {
    /// <summary>
    /// With this factory every key resolves to null, so Navigate only writes the "not available
    /// yet" status and shows no page.
    /// </summary>
    public MainShell()
        : this((_) => null!) {
    }

    // الصفحات تُنشأ مرة واحدة لكل مفتاح.
    readonly Dictionary<string, PriroNor.Controls.Forms.SrPage> _cache = new();

    /// <summary>
    /// The factory must be stored before any navigation, and the controls must exist before the
    /// handlers, the watcher target and the saved group state are applied to them.
    /// </summary>
    public MainShell(
        Func<string, PriroNor.Controls.Forms.SrPage> pageFactory) {
        _pageFactory = pageFactory;
        InitializeComponent();
        navItems.SizeChanged += (_, _) => FitNavigationWidths();
        responsiveWatcher.Target = this;
        var preferences = ShellPreferences.Load();
        _expandedGroup = preferences.ExpandedGroup;
        // Only the group whose key equals the saved one starts expanded; when nothing was saved,
        // every group starts closed.
        foreach (var group in Groups) {
            group.Expanded = group.GroupKey == _expandedGroup;
        }
        ApplyTheme(PriroNor.Controls.Theming.ThemeManager.Current);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [System.ComponentModel.Browsable(false)]
    public string SchoolName {
        get => lblSchoolName.Text;
        set => lblSchoolName.Text = value;
    }

    /// <summary>حالة الاتصال في الشريط الجانبي.</summary>
    public void SetConnectionState(bool online, int? offlineDaysRemaining) {
        if (online) {
            lblConnectionState.Text = "متصل";
            lblConnectionState.ForeColor = ThemeManager.Current.Success;
        } else {
            // For example, 3 remaining days shows the count in the message, while null gives the
            // plain offline text.
            lblConnectionState.Text = offlineDaysRemaining is int days
                ? $"دون اتصال — متبقٍ {days} يوماً"
                : "دون اتصال";
            lblConnectionState.ForeColor = ThemeManager.Current.Warning;
        }
    }

    /// <summary>شريط الحالة السفلي.</summary>
    public void SetStatus(string message) => lblStatus.Text = message;

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        // The watcher refresh runs first and may already collapse the sidebar for a compact
        // window; the saved preference can then only force it collapsed, never expand it.
        responsiveWatcher.Refresh();
        var preferences = ShellPreferences.Load();
        if (preferences.SidebarCollapsed) {
            SetSidebarCollapsed(true);
        }
        Navigate("dashboard");
    }

    // =======================================================================
    // Navigation
    // =======================================================================

    /// <summary>يُفعّل شاشة من أيّ مكان في الواجهة (بطاقة لوحة…).</summary>
    public void Navigate(string screenKey) {
        // A null page is not cached, so the factory is asked again the next time the same key is
        // requested.
        if (!_cache.TryGetValue(screenKey, out var page)) {
            var created = _pageFactory(screenKey);
            if (created is null) {
                SetStatus($"الشاشة «{screenKey}» غير متاحة بعد.");
                return;
            }
            page = created;
            _cache[screenKey] = page;
        }
        // Re-selecting the current screen returns here, so OnActivatedAsync is not run again.
        if (ReferenceEquals(page, _activePage)) {
            return;
        }

        // تبقى الصفحات المُنشأة في الحاوية، وتظهر الحالية فقط.
        content.SuspendLayout();
        // Pages are hidden rather than removed, so each keeps its controls and state between
        // visits.
        if (_activePage is not null) {
            _activePage.Visible = false;
        }
        if (!content.Controls.Contains(page)) {
            content.Controls.Add(page);
        }
        page.Show();
        page.Visible = true;
        page.BringToFront();
        _activePage = page;
        content.ResumeLayout();
        lblPageTitle.Text = page.PageTitle;
        lblPageDescription.Text = page.PageDescription;
        HighlightActiveNav(screenKey);
        // Fire-and-forget: the call is not awaited, and ActivatePageAsync turns any failure into a
        // status message instead of letting it escape.
        _ = ActivatePageAsync(page);
    }

    async Task ActivatePageAsync(PriroNor.Controls.Forms.SrPage page) {
        try {
            await page.OnActivatedAsync();
        } catch (Exception ex) {
            SetStatus("تعذّر تحميل الشاشة: " + ex.Message);
        }
    }

    private IEnumerable<RJNavGroup> Groups => navItems.Controls.OfType<RJNavGroup>();

    /// <summary>
    /// The dashboard button sits outside every group, so it is set separately. A group is only ever
    /// opened here, never closed.
    /// </summary>
    void HighlightActiveNav(string screenKey) {
        navDashboard.Active = screenKey == "dashboard";
        foreach (var group in Groups) {
            var hasActive = false;
            foreach (var item in group.ItemsPanel.Controls.OfType<SrNavButton>()) {
                item.Active = item.ScreenKey == screenKey;
                hasActive |= item.Active;
            }
            group.Active = hasActive;
            // تُفتح المجموعة التي تحوي الشاشة الحالية في الشريط الموسّع فقط.
            if (hasActive && !_sidebarCollapsed) {
                group.Expanded = true;
            }
        }
    }

    /// <summary>نقر زر تنقل → تحميل الشاشة المقابلة.</summary>
    void OnNavClicked(object? sender, EventArgs e) {
        if (sender is SrNavButton button) {
            Navigate(button.ScreenKey);
        }
    }

    // طيّ الشريط تلقائيًا إلى الأيقونات عند ضيق النافذة.
    private void OnBreakpointChanged(object? sender, BreakpointChangedEventArgs e) {
        SetSidebarCollapsed(e.Current == Breakpoint.Compact);
    }

    // طلب مجموعة من الشريط المطويّ يوسّعه.
    private void OnExpandSidebarRequested(object? sender, EventArgs e) => SetSidebarCollapsed(false);

    // مجموعة مفتوحة واحدة في كل لحظة — تُغلق الأخرى عند فتح هذه.
    private void OnGroupExpanded(object? sender, EventArgs e) {
        // Ignore events raised when a group closes; only an opening group closes the others and
        // becomes the remembered one.
        if (sender is not RJNavGroup opened || !opened.Expanded) {
            return;
        }
        foreach (var group in Groups) {
            if (!ReferenceEquals(group, opened)) {
                group.Expanded = false;
            }
        }
        _expandedGroup = opened.GroupKey;
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        // The theme mode, collapse flag and open group are written on close and read back by the
        // constructor and OnLoad on the next start.
        ShellPreferences.Save(new ShellPreferences(ThemeManager.Current.Mode, _sidebarCollapsed, _expandedGroup));
        base.OnFormClosed(e);
    }

    // =======================================================================
    // Chrome behavior
    // =======================================================================

    void OnToggleSidebar(object? sender, EventArgs e) => SetSidebarCollapsed(!_sidebarCollapsed);

    void SetSidebarCollapsed(bool collapsed) {
        _sidebarCollapsed = collapsed;
        rootLayout.SuspendLayout();
        // Logical sizes are scaled by DPI; at 144 DPI the factor is 1.5, so the column becomes 366
        // expanded or 102 collapsed, and items become 342 or 84 wide.
        float scale = DeviceDpi / 96f;
        rootLayout.ColumnStyles[0].Width = (collapsed ? 68F : 244F) * scale;
        foreach (var group in Groups) {
            group.Collapsed = collapsed;
            group.SetWidth((int)((collapsed ? 56 : 228) * scale));
        }
        sidebarHeader.Visible = !collapsed;
        sidebarFooter.Visible = !collapsed;
        // Only buttons placed directly in navItems (the dashboard) are handled here; buttons
        // inside groups follow their group's Collapsed and SetWidth.
        foreach (Control control in navItems.Controls) {
            if (control is SrNavButton item) {
                item.Collapsed = collapsed;
                item.Width = (int)((collapsed ? 56 : 228) * scale);
            }
        }
        rootLayout.ResumeLayout();
        // Runs after the resume so widths match the panel's real client size, overriding the fixed
        // widths set above.
        FitNavigationWidths();
    }

    /// <summary>توحيد عرض عناصر الملاحة مع العرض الفعلي لمنطقة الملاحة.</summary>
    void FitNavigationWidths() {
        // For example, a client width of 244 with 4 plus 4 padding gives 244 - 8 - 10 = 226; the
        // result never goes below 40.
        var width = Math.Max(40, navItems.ClientSize.Width -
            navItems.Padding.Horizontal - 10);
        navDashboard.Width = width;
        foreach (var group in Groups) {
            group.SetWidth(width);
        }
    }

    // Mono لا يعرف OnDpiChanged: تُطبَّق دقة الشاشة حين تُنشأ النافذة.
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        RefreshRasdFrame();
        // Re-applies the current collapse state so the sidebar widths are computed with the
        // DeviceDpi known once the handle exists.
        SetSidebarCollapsed(_sidebarCollapsed);
        FitNavigationWidths();
    }

    void OnToggleTheme(object? sender, EventArgs e)
        => ThemeManager.Toggle();

    // =======================================================================
    // Theming
    // =======================================================================

    public override void ApplyTheme(AppTheme theme) {
        base.ApplyTheme(theme);
        // Returns early when the controls do not exist yet, for example if this runs before
        // InitializeComponent has created them.
        if (sidebar is null) {
            return;
        }
        sidebar.BackColor = theme.SidebarBackground;
        sidebarHeader.BackColor = theme.SidebarBackground;
        navItems.BackColor = theme.SidebarBackground;
        sidebarFooter.BackColor = theme.SidebarBackground;
        // The app and school names use fixed colours against the themed sidebar background,
        // whatever the theme.
        lblAppName.ForeColor = Color.White;
        lblSchoolName.ForeColor = Color.FromArgb(165, 180, 196);
        header.BackColor = theme.Surface;
        content.BackColor = theme.Background;
        statusBar.BackColor = theme.Surface;
        lblPageTitle.ForeColor = theme.TextPrimary;
        lblPageDescription.ForeColor = theme.TextSecondary;
        lblStatus.ForeColor = theme.TextMuted;
    }
}
