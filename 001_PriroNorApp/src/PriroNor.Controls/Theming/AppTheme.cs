/*
 * Holds the two fixed palettes, dark and light, whose properties can only be set inside this
 * class. It also derives softened backgrounds by blending a colour into the palette's Surface.
 */
namespace PriroNor.Controls.Theming;

/// <summary>ألوان أحد الوضعين، الداكن أو الفاتح.</summary>
public sealed class AppTheme
{
    public ThemeMode Mode { get; private init; }
    public Color Background { get; private init; }
    public Color Surface { get; private init; }
    public Color SidebarBackground { get; private init; }
    public Color TextPrimary { get; private init; }
    public Color TextSecondary { get; private init; }
    public Color TextMuted { get; private init; }
    public Color Success { get; private init; }
    public Color Warning { get; private init; }
    public Color Danger { get; private init; }

    /// <summary>
    /// These internal colours serve this library's controls: for example, Accent is the Primary
    /// accent role's colour and SurfaceAlt is the Neutral background.
    /// </summary>
    internal Color Accent { get; private init; }
    internal Color Info { get; private init; }
    internal Color Border { get; private init; }
    internal Color SurfaceAlt { get; private init; }

    /// <summary>
    /// ThemeManager.Current starts from this instance. Both palettes are single shared objects, so
    /// every control reads the same instance.
    /// </summary>
    internal static readonly AppTheme Dark = new()
    {
        Mode = ThemeMode.Dark,
        Background = Color.FromArgb(17, 24, 39),
        Surface = Color.FromArgb(31, 41, 55),
        SurfaceAlt = Color.FromArgb(42, 54, 72),
        SidebarBackground = Color.FromArgb(11, 18, 32),
        TextPrimary = Color.FromArgb(243, 244, 246),
        TextSecondary = Color.FromArgb(203, 213, 225),
        TextMuted = Color.FromArgb(148, 163, 184),
        Success = Color.FromArgb(34, 197, 94),
        Warning = Color.FromArgb(245, 158, 11),
        Danger = Color.FromArgb(239, 68, 68),
        Accent = Color.FromArgb(20, 184, 166),
        Info = Color.FromArgb(96, 165, 250),
        Border = Color.FromArgb(55, 65, 81),
    };

    /// <summary>
    /// Tint uses a weaker mix here (0.16 instead of 0.28), so status backgrounds stay closer to the
    /// white surface.
    /// </summary>
    internal static readonly AppTheme Light = new()
    {
        Mode = ThemeMode.Light,
        Background = Color.FromArgb(243, 245, 248),
        Surface = Color.White,
        SurfaceAlt = Color.FromArgb(241, 245, 249),
        SidebarBackground = Color.FromArgb(15, 39, 64),
        TextPrimary = Color.FromArgb(17, 24, 39),
        TextSecondary = Color.FromArgb(71, 85, 105),
        TextMuted = Color.FromArgb(100, 116, 139),
        Success = Color.FromArgb(22, 163, 74),
        Warning = Color.FromArgb(217, 119, 6),
        Danger = Color.FromArgb(220, 38, 38),
        Accent = Color.FromArgb(13, 148, 136),
        Info = Color.FromArgb(37, 99, 235),
        Border = Color.FromArgb(214, 222, 232),
    };

    /// <summary>لون خلفية صف الحضور: ١ حاضر، ٢ غائب، ٣ مستأذن، ٤ متأخر، ٥ خروج بدون إذن.</summary>
    public Color AttendanceColor(int statusId) => statusId switch
    {
        1 => Tint(Success),
        2 => Tint(Danger),
        3 => Tint(Info),
        4 => Tint(Warning),
        5 => Tint(Color.FromArgb(168, 85, 247)),
        _ => Surface,
    };

    /// <summary>اللون ممزوجاً بالسطح: خلفية هادئة بلون الحالة.</summary>
    internal Color Tint(Color color) => Blend(color, Surface, Mode == ThemeMode.Dark ? 0.28 : 0.16);

    /// <summary>
    /// Mixes each channel linearly and truncates to int, with alpha always 255: amount 0 returns
    /// over and 1 returns color. Example: Dark Danger (239,68,68) over Dark Surface (31,41,55) at
    /// 0.28 gives R = 31 + 208×0.28 = 89.24 → 89, G = 41 + 27×0.28 = 48.56 → 48, B = 55 + 13×0.28 =
    /// 58.64 → 58.
    /// </summary>
    internal static Color Blend(Color color, Color over, double amount) => Color.FromArgb(
        (int)(over.R + (color.R - over.R) * amount),
        (int)(over.G + (color.G - over.G) * amount),
        (int)(over.B + (color.B - over.B) * amount));
}
