using PriroNor.Controls.Theming;

namespace PriroNor.Controls.Forms;

/// <summary>شاشة تُعرض في منطقة محتوى النافذة الرئيسية، بعنوانها ووصفها في الرأس.</summary>
public class SrPage : UserControl, IThemedControl
{
    public SrPage()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(20, 16, 20, 16);
        BackColor = ThemeManager.Current.Background;
    }

    public string PageTitle { get; set; } = string.Empty;

    public string PageDescription { get; set; } = string.Empty;

    /// <summary>يُستدعى في كل مرة تُفتح فيها الشاشة.</summary>
    public virtual Task OnActivatedAsync(CancellationToken ct = default) => Task.CompletedTask;

    public virtual void ApplyTheme(AppTheme theme) => BackColor = theme.Background;
}
