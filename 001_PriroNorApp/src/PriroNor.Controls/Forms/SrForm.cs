/*
 * Draws its own window frame: the form has no system border, and a title bar holds the title label
 * and the minimize, maximize and close buttons, with a content panel below it and a small corner
 * grip for resizing. A mouse-down on the title bar, the title label or the grip saves the cursor
 * position and the window bounds. Later mouse moves add the cursor's total offset to those saved
 * bounds, either to move the window or to resize it, so both gestures share _dragFrom and
 * _boundsFrom. On load, the logical sizes, given at 96 DPI, are scaled by the measured DPI and
 * clamped to the screen's working area.
 */
using System.ComponentModel;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls.Forms;

/// <summary>
/// نافذة راصد نور: إطار وشريط عنوان مرسومان (إغلاق، تكبير، تصغير، سحب)، ومنطقة محتوى
/// <see cref="ContentPanel"/>، وألوان المظهر، وحجم يلائم الشاشة ما لم يُعطَّل <see cref="AutoFitToScreen"/>.
/// </summary>
public class SrForm : Form, IThemedControl
{
    /// <summary>
    /// Title bar height at 96 DPI; RefreshRasdFrame scales it, so at 144 DPI it becomes 38 * 144 /
    /// 96 = 57.
    /// </summary>
    private const int TitleHeight = 38;
    private readonly Panel _titleBar = new() { Dock = DockStyle.Top, Height = TitleHeight };
    private readonly SrLabel _title = new()
    {
        Role = SrTextRole.BodyStrong,
        Dock = DockStyle.Fill,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(12, 0, 0, 0),
    };
    private readonly SrButton _btnMaximize;
    private readonly SrButton _btnMinimize;
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// 14×14 resize handle anchored to the bottom-right corner; the Resizable setter shows and
    /// hides it.
    /// </summary>
    private readonly Control _grip = new() { Size = new Size(14, 14), Cursor = Cursors.SizeNWSE };
    private bool _showMaximize = true;
    private bool _showMinimize = true;
    private bool _resizable = true;
    /// <summary>
    /// Snapshots taken by BeginDrag at mouse-down. Moves and resizes are computed from these rather
    /// than from the current bounds, so each mouse-move event applies the total offset once and
    /// never adds to an offset already applied.
    /// </summary>
    private Point _dragFrom;
    private Rectangle _boundsFrom;

    /// <summary>زر الإغلاق في شريط العنوان.</summary>
    protected readonly SrButton btnClose;

    public SrForm()
    {
        // With no system border, all moving, resizing and window buttons come from this class. The
        // 1-pixel padding leaves a strip of the form's BackColor, the theme border colour, visible
        // around the docked children as the frame.
        FormBorderStyle = FormBorderStyle.None;
        Padding = new Padding(1);
        Font = AppFonts.Shared(10f);
        if (ThemeManager.RightToLeft)
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        // The title label is added first and the close button last, so in WinForms docking order
        // the close button takes the outermost right slot and the label fills what the buttons
        // leave.
        btnClose = ChromeButton(SrIcon.Close, (_, _) => Close());
        _btnMaximize = ChromeButton(SrIcon.WindowRestore, (_, _) => ToggleMaximized());
        _btnMinimize = ChromeButton(null, (_, _) => WindowState = FormWindowState.Minimized);
        // The minimize button has no glyph, so an en dash character serves as its text.
        _btnMinimize.Text = "\u2013";
        _titleBar.Controls.Add(_title);
        _titleBar.Controls.Add(_btnMinimize);
        _titleBar.Controls.Add(_btnMaximize);
        _titleBar.Controls.Add(btnClose);
        // Both the bar and the label act as drag handles, because the Fill-docked label covers
        // most of the bar and would otherwise take its mouse events.
        foreach (var handle in new Control[] { _titleBar, _title })
        {
            handle.MouseDown += (_, e) => BeginDrag(e);
            // Moving works only in the Normal state with the left button held. Example: a window
            // at (100,50) dragged 30 right and 10 down lands at (130,60).
            handle.MouseMove += (_, e) => { if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal) Location = _boundsFrom.Location + Offset(); };
            // Double-click toggles maximize only while the maximize button is shown and the form
            // is resizable.
            handle.DoubleClick += (_, _) => { if (_showMaximize && _resizable) ToggleMaximized(); };
        }
        _grip.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _grip.MouseDown += (_, e) => BeginDrag(e);
        _grip.MouseMove += (_, e) => ResizeFromGrip(e);

        // _content is added before _titleBar so that, with the title bar docked Top, the content
        // panel fills only the space left below it.
        Controls.Add(_content);
        Controls.Add(_titleBar);
        Controls.Add(_grip);
        // The grip is placed once from the initial client size, 1 pixel in from the corner; after
        // that its anchor keeps it there. BringToFront keeps it above the content panel so it
        // receives the mouse.
        _grip.Location = new Point(ClientSize.Width - _grip.Width - 1, ClientSize.Height - _grip.Height - 1);
        _grip.BringToFront();
        ApplyTheme(ThemeManager.Current);
    }

    /// <summary>المنطقة التي تضع فيها النافذة محتواها.</summary>
    public Panel ContentPanel => _content;

    /// <summary>أصغر حجم للنافذة بوحدات 96 نقطة في البوصة.</summary>
    public Size LogicalMinimumSize { get; set; }

    /// <summary>الحجم المفضل للنافذة بوحدات 96 نقطة في البوصة.</summary>
    public Size LogicalIdealSize { get; set; }

    /// <summary>عند الفتح يصير الحجم المفضل محصوراً في الشاشة. false يُبقي الحجم المعطى.</summary>
    [DefaultValue(true)]
    public bool AutoFitToScreen { get; set; } = true;

    [DefaultValue(true)]
    public bool DisplayMaximizeButton
    {
        get => _showMaximize;
        set => _btnMaximize.Visible = _showMaximize = value;
    }

    [DefaultValue(true)]
    public bool DisplayMinimizeButton
    {
        get => _showMinimize;
        set => _btnMinimize.Visible = _showMinimize = value;
    }

    /// <summary>يغيّر المستخدم حجم النافذة بمقبض الزاوية وبالتكبير.</summary>
    [DefaultValue(true)]
    public bool Resizable
    {
        get => _resizable;
        set => _grip.Visible = _resizable = value;
    }

    /// <summary>دقة الشاشة؛ Mono لا يعرف Control.DeviceDpi.</summary>
    [Browsable(false)]
    public new int DeviceDpi
    {
        get
        {
            using var g = CreateGraphics();
            return (int)Math.Round(g.DpiX);
        }
    }

    public virtual void ApplyTheme(AppTheme theme)
    {
        BackColor = theme.Border;
        ForeColor = theme.TextPrimary;
        _titleBar.BackColor = theme.Surface;
        _content.BackColor = theme.Background;
        ThemeManager.ApplyTree(this, theme);
    }

    /// <summary>يعيد رسم إطار النافذة وشريط عنوانها (بعد تغيّر الدقة أو الحجم).</summary>
    protected void RefreshRasdFrame()
    {
        // Integer scaling of the 96-DPI height; each read of DeviceDpi creates a Graphics to
        // measure.
        _titleBar.Height = TitleHeight * DeviceDpi / 96;
        _titleBar.Invalidate(true);
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        _title.Text = Text;
    }

    /// <summary>يُهيّأ التخطيط قبل إنشاء نوافذ العناصر، فلا تسبق حركتَها أحداثُ X11 المتأخرة في Mono.</summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        FormTree.Prepare(this);
        base.OnHandleCreated(e);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Sizing runs before base.OnLoad raises Load, so Load handlers already see the fitted size
        // and position.
        if (AutoFitToScreen) FitToScreen();
        base.OnLoad(e);
    }

    private void FitToScreen()
    {
        var area = Screen.FromControl(this).WorkingArea;
        var scale = DeviceDpi / 96f;
        Size Scaled(Size s) => new((int)(s.Width * scale), (int)(s.Height * scale));
        var minimum = Scaled(LogicalMinimumSize);
        // The scaled minimum is capped to the working area, so a large minimum cannot push the
        // window past the screen. Example: a 1000×700 minimum at 144 DPI scales to 1500×1050, and
        // on a 1366×728 area it becomes 1366×728.
        minimum = new Size(Math.Min(minimum.Width, area.Width), Math.Min(minimum.Height, area.Height));
        MinimumSize = minimum;
        // With no ideal size, only MinimumSize is set, and the existing size and location stay.
        if (LogicalIdealSize.IsEmpty) return;
        var ideal = Scaled(LogicalIdealSize);
        // Each side is the ideal capped to the screen, but never below the minimum. Example: an
        // ideal width of 1200 at 96 DPI on a 1024-wide area with an 800 minimum gives 1024.
        Size = new Size(
            Math.Max(minimum.Width, Math.Min(ideal.Width, area.Width)),
            Math.Max(minimum.Height, Math.Min(ideal.Height, area.Height)));
        // For these two start positions, centring is done by hand on the same working area; other
        // start positions keep their location.
        if (StartPosition is FormStartPosition.CenterScreen or FormStartPosition.WindowsDefaultLocation)
            Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
    }

    /// <summary>
    /// Chrome buttons are ghost-styled, 44 wide and docked right, and they are skipped by Tab.
    /// </summary>
    private SrButton ChromeButton(SrIcon? glyph, EventHandler onClick)
    {
        var button = new SrButton
        {
            Glyph = glyph,
            IconSize = 14,
            Variant = SrButtonVariant.Ghost,
            Role = AccentRole.Neutral,
            Dock = DockStyle.Right,
            Width = 44,
            TabStop = false,
        };
        button.Click += onClick;
        return button;
    }

    private void ToggleMaximized() =>
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    private void BeginDrag(MouseEventArgs e)
    {
        // Only the left button takes a new snapshot; the move handlers also require the left
        // button.
        if (e.Button != MouseButtons.Left) return;
        _dragFrom = Cursor.Position;
        _boundsFrom = Bounds;
    }

    private Size Offset() => new(Cursor.Position.X - _dragFrom.X, Cursor.Position.Y - _dragFrom.Y);

    /// <summary>المقبض في الزاوية السفلى من جهة النهاية (يساراً في العربي).</summary>
    private void ResizeFromGrip(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || WindowState != FormWindowState.Normal) return;
        var delta = Offset();
        // The side is read from where the grip actually sits rather than from RightToLeft. With
        // the grip on the left, dragging left widens the window, and the left edge moves while the
        // right edge stays fixed.
        var fromLeft = _grip.Left < Width / 2;
        // Both sides are clamped to MinimumSize. Example: an 800-wide window with the grip on the
        // left and the cursor moved 50 left gives width 850 and left = old right − 850.
        var width = Math.Max(MinimumSize.Width, _boundsFrom.Width + (fromLeft ? -delta.Width : delta.Width));
        var left = fromLeft ? _boundsFrom.Right - width : _boundsFrom.Left;
        Bounds = new Rectangle(left, _boundsFrom.Top, width, Math.Max(MinimumSize.Height, _boundsFrom.Height + delta.Height));
    }
}
