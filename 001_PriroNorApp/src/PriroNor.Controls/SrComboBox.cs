/*
 * An owner-drawn drop-down list that fills each entry with theme colours. When nothing is
 * selected, it paints the placeholder text in the edit area instead of an item.
 */
using System.ComponentModel;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls;

/// <summary>
/// قائمة اختيار بلا كتابة حرة. النص الإرشادي يُرسم ما دام لا اختيار، ولا يدخل في <see cref="ComboBox.Items"/>.
/// </summary>
public class SrComboBox : ComboBox, IThemedControl
{
    private string _placeholder = string.Empty;

    public SrComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        ItemHeight = 26;
        ApplyTheme(ThemeManager.Current);
    }

    [DefaultValue("")]
    public string PlaceholderText
    {
        get => _placeholder;
        set { _placeholder = value ?? string.Empty; Invalidate(); }
    }

    public void ApplyTheme(AppTheme theme)
    {
        BackColor = theme.Surface;
        ForeColor = theme.TextPrimary;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var theme = ThemeManager.Current;
        // The accent tint applies only to selected entries in the open list; the closed box's edit
        // area keeps the plain back colour.
        var selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var back = new SolidBrush(selected ? theme.Tint(theme.Accent) : BackColor))
            e.Graphics.FillRectangle(back, e.Bounds);
        // An index below zero means no selection, which is when the placeholder is drawn.
        // Placeholder text and all text in a disabled box use the muted colour.
        var placeholder = e.Index < 0;
        var text = placeholder ? _placeholder : GetItemText(Items[e.Index]);
        var rtl = RightToLeft == RightToLeft.Yes;
        using var brush = new SolidBrush(placeholder || !Enabled ? theme.TextMuted : ForeColor);
        using var format = SrLabel.TextFormat(rtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
        format.FormatFlags |= StringFormatFlags.NoWrap;
        // Text is inset 6 pixels on each side and kept to one line, with an ellipsis from
        // TextFormat.
        var area = Rectangle.Inflate(e.Bounds, -6, 0);
        e.Graphics.DrawString(text, Font, brush, area, format);
    }
}
