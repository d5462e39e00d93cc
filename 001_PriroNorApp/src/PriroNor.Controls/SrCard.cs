/*
 * A panel that paints a 1-pixel theme border, plus an optional bold title and a smaller subtitle
 * across its top, while child controls sit inside Padding. Setting a non-empty title raises the
 * top padding to 60 so that children start below the painted text, but only while Padding is still
 * the default 16 on every side.
 */
using System.ComponentModel;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls;

/// <summary>بطاقة بسطح وإطار، يُرسم عنوانها ووصفها في أعلاها.</summary>
public class SrCard : Panel, IThemedControl
{
    private static readonly Padding PlainPadding = new(16);
    private string _title = string.Empty;
    private string _subtitle = string.Empty;

    public SrCard()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        Padding = PlainPadding;
        ApplyTheme(ThemeManager.Current);
    }

    /// <summary>العنوان؛ البطاقة التي لم تُحدَّد حشوتها تفسح له أعلاها.</summary>
    [DefaultValue("")]
    public string Title
    {
        get => _title;
        set
        {
            _title = value ?? string.Empty;
            // The padding is never reset afterwards, so clearing the title keeps the 60-pixel top.
            // Any custom padding set before the title is left alone.
            if (Padding == PlainPadding && _title.Length > 0) Padding = new Padding(16, 60, 16, 16);
            Invalidate();
        }
    }

    [DefaultValue("")]
    public string Subtitle
    {
        get => _subtitle;
        set { _subtitle = value ?? string.Empty; Invalidate(); }
    }

    public void ApplyTheme(AppTheme theme)
    {
        BackColor = theme.Surface;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var theme = ThemeManager.Current;
        var g = e.Graphics;
        // The rectangle is drawn at Width−1 by Height−1 because a pen rectangle covers one pixel
        // past its size.
        using (var pen = new Pen(theme.Border))
            g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        var align = RightToLeft == RightToLeft.Yes ? ContentAlignment.TopRight : ContentAlignment.TopLeft;
        using var format = SrLabel.TextFormat(align);
        format.FormatFlags |= StringFormatFlags.NoWrap;
        if (_title.Length > 0)
        {
            using var brush = new SolidBrush(theme.TextPrimary);
            // The title band spans y 8 to 38 and the subtitle band y 34 to 58, both inset 16 on
            // each side. Each is one line with an ellipsis when too long, and ResizeRedraw
            // repaints them when the width changes.
            g.DrawString(_title, AppFonts.Shared(12f, FontStyle.Bold), brush, new RectangleF(16, 8, Width - 32, 30), format);
        }
        if (_subtitle.Length > 0)
        {
            using var brush = new SolidBrush(theme.TextSecondary);
            g.DrawString(_subtitle, AppFonts.Shared(9f), brush, new RectangleF(16, 34, Width - 32, 24), format);
        }
    }
}
