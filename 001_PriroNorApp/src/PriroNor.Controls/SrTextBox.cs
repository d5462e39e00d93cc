/*
 * Wraps a borderless TextBox in a control that paints its own 1-pixel border and lays a muted
 * label over the inner box as a placeholder. The inner box's text, key and focus events are
 * forwarded. Each text or focus change re-runs UpdateHint, which shows the label only while the
 * box is empty, unfocused and the placeholder is non-empty. The border colour shows state: danger
 * when ErrorMessage is set, accent while focused, otherwise the theme border.
 */
using System.ComponentModel;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls;

/// <summary>
/// مربع نص بإطار ونص إرشادي. النص الإرشادي يُرسم فوق المربع الفارغ ولا يصير أبداً
/// جزءاً من <see cref="Text"/>.
/// </summary>
public class SrTextBox : Control, IThemedControl
{
    private readonly TextBox _inner = new() { BorderStyle = BorderStyle.None };
    private readonly SrLabel _hint = new() { Role = SrTextRole.Muted, AutoSize = false, Cursor = Cursors.IBeam };
    private string? _errorMessage;

    public SrTextBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(200, 38);
        // The label sits on top of the inner box, so a click on it passes focus to the box.
        _hint.Click += (_, _) => _inner.Focus();
        // Re-raising TextChanged on this control lets handlers attached here see typing in the
        // inner box.
        _inner.TextChanged += (_, e) => { UpdateHint(); OnTextChanged(e); };
        _inner.KeyPress += (_, e) => OnKeyPress(e);
        // Focus changes repaint because the border colour depends on whether the inner box is
        // focused.
        _inner.GotFocus += (_, _) => { UpdateHint(); Invalidate(); };
        _inner.LostFocus += (_, _) => { UpdateHint(); Invalidate(); };
        Controls.Add(_inner);
        Controls.Add(_hint);
        _hint.BringToFront();
        ApplyTheme(ThemeManager.Current);
    }

    public TextBox InnerTextBox => _inner;

    /// <summary>ما كتبه المستخدم فقط؛ فارغ ما دام النص الإرشادي ظاهراً.</summary>
    public override string Text
    {
        get => _inner.Text;
        // Writing here changes the inner box, whose TextChanged then updates the hint and raises
        // TextChanged on this control.
        set => _inner.Text = value;
    }

    [DefaultValue("")]
    public string PlaceholderText
    {
        get => _hint.Text;
        set { _hint.Text = value ?? string.Empty; UpdateHint(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; Invalidate(); }
    }

    public bool ReadOnly { get => _inner.ReadOnly; set => _inner.ReadOnly = value; }

    public int MaxLength { get => _inner.MaxLength; set => _inner.MaxLength = value; }

    public bool UseSystemPasswordChar
    {
        get => _inner.UseSystemPasswordChar;
        set => _inner.UseSystemPasswordChar = value;
    }

    public bool Multiline
    {
        get => _inner.Multiline;
        set
        {
            // Changing modes also toggles the vertical scroll bar and re-runs layout, since
            // single-line mode uses the box's own height.
            _inner.Multiline = value;
            _inner.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
            PerformLayout();
        }
    }

    /// <summary>يضع المؤشر في مربع الكتابة نفسه.</summary>
    public new bool Focus()
    {
        _inner.Select();
        return _inner.Focus();
    }

    public void ApplyTheme(AppTheme theme)
    {
        BackColor = _inner.BackColor = _hint.BackColor = theme.Surface;
        _inner.ForeColor = theme.TextPrimary;
        _hint.ForeColor = theme.TextMuted;
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The area is inset 10 pixels left and right and 5 top and bottom. Single-line boxes keep
        // the inner TextBox's height and are centred vertically: a 38-high control with a 23-high
        // box places it at y 7.
        var inner = new Rectangle(10, 5, Math.Max(0, Width - 20), Math.Max(0, Height - 10));
        if (!Multiline)
            inner = new Rectangle(inner.X, Math.Max(0, (Height - _inner.Height) / 2), inner.Width, _inner.Height);
        _inner.Bounds = inner;
        // The hint shares these bounds, so its text starts where typed text would.
        _hint.Bounds = inner;
        var rtl = RightToLeft == RightToLeft.Yes;
        _hint.TextAlign = Multiline
            ? rtl ? ContentAlignment.TopRight : ContentAlignment.TopLeft
            : rtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var theme = ThemeManager.Current;
        // An error takes precedence over focus when choosing the border colour.
        var border = !string.IsNullOrEmpty(_errorMessage) ? theme.Danger
            : _inner.Focused ? theme.Accent
            : theme.Border;
        using var pen = new Pen(border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    private void UpdateHint() =>
        _hint.Visible = _inner.TextLength == 0 && !_inner.Focused && _hint.Text.Length > 0;
}
