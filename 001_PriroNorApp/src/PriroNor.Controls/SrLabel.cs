/*
 * Maps a named text role to a shared font and a theme colour, and paints the text itself with
 * DrawString inside the padding. Setting Role reapplies both the font and the colour; ApplyTheme
 * refreshes only the colour. Both skip the colour while UseThemeColor is false. TextFormat turns a
 * ContentAlignment into the StringFormat that the card, combo box and PDF preview also draw with.
 */
using System.ComponentModel;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls;

/// <summary>أدوار النص: تحدد الحجم والوزن واللون. المترادفات تشير إلى الدور نفسه.</summary>
public enum SrTextRole
{
    Body,
    BodyStrong,
    Title,
    Headline,
    SectionTitle,
    Kpi,
    Small,
    Secondary,
    FieldLabel,
    Muted,
    /// <summary>
    /// Aliases share the underlying value, so nothing here can tell Caption from Small.
    /// </summary>
    SecondaryText = Secondary,
    Bodysmall = Small,
    Fine = Small,
    Caption = Small,
    Hint = Muted,
}

/// <summary>
/// نص بدور مسمّى. يرسم نصه بنفسه فلا يختفي سطر أعلى من العنصر، كما يفعل Label في Mono
/// مع خطوط عربية عالية السطر.
/// </summary>
public class SrLabel : Label, IThemedControl
{
    private SrTextRole _role = SrTextRole.Body;

    public SrLabel()
    {
        ApplyRole();
    }

    [DefaultValue(SrTextRole.Body)]
    public SrTextRole Role
    {
        get => _role;
        set
        {
            _role = value;
            ApplyRole();
        }
    }

    /// <summary>false حين يحدد الكود لون النص بنفسه فلا يغيّره تبديل المظهر.</summary>
    [DefaultValue(true)]
    public bool UseThemeColor { get; set; } = true;

    public void ApplyTheme(AppTheme theme)
    {
        if (UseThemeColor) ForeColor = RoleColor(theme);
    }

    private void ApplyRole()
    {
        // Secondary and the other roles not listed fall to 10-point regular, while Small and Muted
        // are 9-point.
        Font = _role switch
        {
            SrTextRole.Title => AppFonts.Shared(15f, FontStyle.Bold),
            SrTextRole.Headline => AppFonts.Shared(14f, FontStyle.Bold),
            SrTextRole.SectionTitle => AppFonts.Shared(13f, FontStyle.Bold),
            SrTextRole.Kpi => AppFonts.Shared(22f, FontStyle.Bold),
            SrTextRole.BodyStrong or SrTextRole.FieldLabel => AppFonts.Shared(10f, FontStyle.Bold),
            SrTextRole.Small or SrTextRole.Muted => AppFonts.Shared(9f),
            _ => AppFonts.Shared(10f),
        };
        // UseThemeColor is read at the time of the call, and the constructor runs this with the
        // default true, so the text gets a theme colour once even if UseThemeColor is later set
        // false.
        if (UseThemeColor) ForeColor = RoleColor(ThemeManager.Current);
    }

    private Color RoleColor(AppTheme theme) => _role switch
    {
        SrTextRole.Secondary or SrTextRole.FieldLabel or SrTextRole.Small => theme.TextSecondary,
        SrTextRole.Muted => theme.TextMuted,
        _ => theme.TextPrimary,
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        // The text area is the client rectangle minus Padding, with a further 2 pixels off each
        // horizontal side.
        var area = new Rectangle(Padding.Left + 2, Padding.Top, Width - Padding.Horizontal - 4, Height - Padding.Vertical);
        using var brush = new SolidBrush(ForeColor);
        using var format = TextFormat(TextAlign);
        e.Graphics.DrawString(Text, Font, brush, area, format);
    }

    internal static StringFormat TextFormat(ContentAlignment align)
    {
        // ContentAlignment values are bit flags: Top is 0x001/0x002/0x004, Middle
        // 0x010/0x020/0x040 and Bottom 0x100/0x200/0x400. So 0x111 selects the left column, 0x222
        // the centre column, 0x007 the top row and 0x070 the middle row. Example: MiddleRight
        // (0x040) gives horizontal Far and vertical Center.
        var value = (int)align;
        StringAlignment Part(int near, int center) =>
            (value & near) != 0 ? StringAlignment.Near : (value & center) != 0 ? StringAlignment.Center : StringAlignment.Far;
        return new StringFormat
        {
            Alignment = Part(0x111, 0x222),
            LineAlignment = Part(0x007, 0x070),
            Trimming = StringTrimming.EllipsisCharacter,
        };
    }
}
