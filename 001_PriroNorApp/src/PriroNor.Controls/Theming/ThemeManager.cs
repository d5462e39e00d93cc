using PriroNor.Controls.Forms;

namespace PriroNor.Controls.Theming;

/// <summary>المظهر الحالي، وتبديله في كل النوافذ المفتوحة دون إعادة تشغيل.</summary>
public static class ThemeManager
{
    /// <summary>تخطيط عربي من اليمين إلى اليسار لكل النوافذ.</summary>
    public static bool RightToLeft { get; set; }

    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    public static void Apply(ThemeMode mode)
    {
        Current = mode == ThemeMode.Light ? AppTheme.Light : AppTheme.Dark;
        foreach (var form in Application.OpenForms.OfType<SrForm>().ToList())
            form.ApplyTheme(Current);
    }

    public static void Toggle() =>
        Apply(Current.Mode == ThemeMode.Dark ? ThemeMode.Light : ThemeMode.Dark);

    /// <summary>
    /// يلوّن أبناء العنصر، الأعمق أولاً، فيعلو ما يلوّنه الأب بنفسه على ما لوّنه الأبناء.
    /// العناصر العادية (قوائم، مربعات اختيار…) تأخذ ألوان السطح والنص.
    /// </summary>
    internal static void ApplyTree(Control parent, AppTheme theme, bool plainOnly = false)
    {
        foreach (Control child in parent.Controls)
        {
            ApplyTree(child, theme, plainOnly);
            if (child is IThemedControl themed)
            {
                if (!plainOnly) themed.ApplyTheme(theme);
            }
            else
            {
                StylePlain(child, theme);
            }
        }
    }

    private static void StylePlain(Control control, AppTheme theme)
    {
        switch (control)
        {
            case ListBox or TextBoxBase or ComboBox or UpDownBase:
                control.BackColor = theme.Surface;
                control.ForeColor = theme.TextPrimary;
                break;
            case ButtonBase and not Button or Label or GroupBox:
                control.ForeColor = theme.TextPrimary;
                break;
        }
    }
}
