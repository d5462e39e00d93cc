/*
 * Maps each accent role to a colour pair from an AppTheme. The foreground comes from the theme or
 * from one of two fixed colours, and the background is that foreground tinted toward the surface.
 */
namespace PriroNor.Controls.Theming;

/// <summary>دور اللون المميِّز لزر أو مؤشر.</summary>
public enum AccentRole
{
    Primary,
    Secondary,
    Accent,
    Info,
    Success,
    Warning,
    Danger,
    Gold,
    Neutral,
    Brand = Primary,
    Critical = Danger,
    Default = Neutral,
}

public static class AccentRoleExtensions
{
    /// <summary>لون الدور في المظهر: خلفية هادئة (bg) ولون النص والحدود (fg).</summary>
    public static (Color bg, Color fg) Resolve(this AccentRole role, AppTheme theme)
    {
        var fg = role switch
        {
            AccentRole.Primary => theme.Accent,
            AccentRole.Secondary => theme.TextSecondary,
            AccentRole.Accent => Color.FromArgb(139, 92, 246),
            AccentRole.Info => theme.Info,
            AccentRole.Success => theme.Success,
            AccentRole.Warning => theme.Warning,
            AccentRole.Danger => theme.Danger,
            AccentRole.Gold => Color.FromArgb(202, 138, 4),
            _ => theme.TextPrimary,
        };
        // Neutral, and Default which shares its value, get the plain alternate surface rather than
        // a tint. Every other role gets Tint(fg), including any undefined value that fell through
        // to TextPrimary.
        return (role == AccentRole.Neutral ? theme.SurfaceAlt : theme.Tint(fg), fg);
    }
}
