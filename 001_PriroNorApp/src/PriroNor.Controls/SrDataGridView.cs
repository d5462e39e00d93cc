/*
 * A read-only grid that selects whole rows, with fixed header and row heights, columns that fill
 * the width, only vertical scrolling, and colours from the current theme. The row headers show
 * 1-based row numbers, painted after each row. Under Mono with a right-to-left theme, every column
 * add reorders the columns so that the first one appears on the right.
 */
using System.ComponentModel;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls;

/// <summary>
/// جدول بيانات بألوان المظهر: للقراءة، يملأ عرضه، ويختار الصف كاملاً ما لم يُطلب غير ذلك.
/// في التخطيط العربي يُعرض العمود الأول يميناً.
/// </summary>
public class SrDataGridView : DataGridView, IThemedControl
{
    public SrDataGridView()
    {
        ReadOnly = true;
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToResizeRows = false;
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        ScrollBars = ScrollBars.Vertical;
        BorderStyle = BorderStyle.None;
        // The header colours set in ApplyTheme show only because visual styles for headers are
        // turned off.
        EnableHeadersVisualStyles = false;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // Header height and row header width are fixed and cannot be resized by the user, so the
        // painted row numbers always have the same cell to fit in.
        ColumnHeadersHeight = 38;
        RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
        RowHeadersWidth = 52;
        RowTemplate.Height = 34;
        ColumnHeadersDefaultCellStyle.Font = AppFonts.Shared(10f, FontStyle.Bold);
        // Alignment follows the app-wide RightToLeft setting at construction; ApplyTheme does not
        // change it.
        var align = ThemeManager.RightToLeft ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
        DefaultCellStyle.Alignment = align;
        ColumnHeadersDefaultCellStyle.Alignment = align;
        ApplyTheme(ThemeManager.Current);
    }

    /// <summary>أرقام الصفوف في رؤوسها.</summary>
    [DefaultValue(true)]
    public bool ShowRowNumbers
    {
        get => RowHeadersVisible;
        set => RowHeadersVisible = value;
    }

    public void ApplyTheme(AppTheme theme)
    {
        BackgroundColor = theme.Surface;
        GridColor = theme.Border;
        DefaultCellStyle.BackColor = theme.Surface;
        DefaultCellStyle.ForeColor = theme.TextPrimary;
        DefaultCellStyle.SelectionBackColor = theme.Tint(theme.Accent);
        DefaultCellStyle.SelectionForeColor = theme.TextPrimary;
        ColumnHeadersDefaultCellStyle.BackColor = theme.SurfaceAlt;
        ColumnHeadersDefaultCellStyle.ForeColor = theme.TextSecondary;
        RowHeadersDefaultCellStyle.BackColor = theme.SurfaceAlt;
        RowHeadersDefaultCellStyle.ForeColor = theme.TextMuted;
        RowHeadersDefaultCellStyle.SelectionBackColor = theme.Tint(theme.Accent);
        Invalidate();
    }

    protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
    {
        base.OnColumnAdded(e);
        // DataGridView في Mono يتجاهل RightToLeft: يُنقل كل عمود إلى النهاية، الأخير أولاً،
        // فيظهر الأول يميناً. Mono يرتّب بعد كل تعيين ولا يرفض قيمة تساوي عدد الأعمدة.
        if (!ThemeManager.RightToLeft || Type.GetType("Mono.Runtime") is null) return;
        // Whatever the previous order, the loop ends with display order equal to the reverse of
        // collection order. Example: A,B,C becomes A,B,C, then A,C,B, then C,B,A, so A sits
        // rightmost.
        for (var i = Columns.Count - 1; i >= 0; i--)
            Columns[i].DisplayIndex = Columns.Count;
    }

    protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
    {
        base.OnRowPostPaint(e);
        // With row headers hidden, no number is drawn.
        if (!RowHeadersVisible) return;
        // The number RowIndex + 1 (so the first row shows 1) is centred in a header-sized box at
        // the row's left edge, in the muted theme colour.
        var header = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, RowHeadersWidth, e.RowBounds.Height);
        TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), RowHeadersDefaultCellStyle.Font ?? Font,
            header, ThemeManager.Current.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
