/*
 * Builds a fixed-width modal message window: a header with a coloured glyph and the wrapped
 * message, an optional read-only details box, and a row of buttons, one per choice, each closing
 * with its DialogResult. The window height is computed up front from measured text rather than
 * taken from layout. Show runs it modally and disposes it afterwards.
 */
using PriroNor.Controls.Theming;

namespace PriroNor.Controls.Forms;

/// <summary>نافذة رسالة: أيقونة ونص، وتفاصيل قابلة للتمرير، وأزرار الاختيار.</summary>
internal sealed class MessageDialog : SrForm
{
    private const int DialogWidth = 560;

    public MessageDialog(IWin32Window? owner, string title, string message, string details, SrIcon icon,
        AccentRole accent, params (DialogResult Result, string Text, AccentRole? Role)[] choices)
    {
        Text = title;
        AutoFitToScreen = false;
        DisplayMaximizeButton = false;
        DisplayMinimizeButton = false;
        Resizable = false;
        ShowInTaskbar = false;
        StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

        // The width left for the message after the body's 20+20 padding, the 56-pixel glyph and 2
        // more: 462 pixels.
        var textWidth = DialogWidth - 2 - 40 - 56;
        var messageLabel = new SrLabel { Text = message, Role = SrTextRole.BodyStrong, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        // At least 48 pixels, so a one-line message still has room beside the glyph.
        var messageHeight = Math.Max(48, TextRenderer.MeasureText(message, messageLabel.Font, new Size(textWidth, 0), TextFormatFlags.WordBreak).Height + 12);
        var glyph = new GlyphBox(icon, accent) { Dock = DockStyle.Left, Width = 56 };
        var head = new Panel { Dock = DockStyle.Top, Height = messageHeight };
        head.Controls.Add(messageLabel);
        // Controls added later dock first, so the glyph takes the left edge and the label fills
        // the rest.
        head.Controls.Add(glyph);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        foreach (var (result, text, role) in choices)
        {
            var button = new SrButton
            {
                Text = text,
                DialogResult = result,
                Variant = role is null ? SrButtonVariant.Outline : SrButtonVariant.Filled,
                Role = role ?? AccentRole.Neutral,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 0, 18, 0),
                Margin = new Padding(8, 0, 0, 0),
            };
            buttons.Controls.Add(button);
            // A Cancel or No choice answers Esc; if there are several, the last one wins. The
            // first other choice that isn't Danger answers Enter, so a danger confirmation has no
            // Enter default.
            if (result is DialogResult.Cancel or DialogResult.No) CancelButton = button;
            else if (AcceptButton is null && role is not AccentRole.Danger) AcceptButton = button;
        }

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 12) };
        // 54 is the height of the button panel, and 28 is the body's top and bottom padding.
        var height = messageHeight + 54 + 28;
        if (details.Length > 0)
        {
            var box = new SrTextBox { Text = details, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };
            body.Controls.Add(box);
            var detailsHeight = TextRenderer.MeasureText(details, Font, new Size(DialogWidth - 70, 0), TextFormatFlags.WordBreak).Height;
            // The details box grows with its text up to 260 pixels, plus 24 and the 8-pixel
            // spacer. Longer text stays inside the box.
            height += Math.Min(260, detailsHeight + 24) + 8;
        }
        body.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        body.Controls.Add(head);
        // Added last, so it docks first along the bottom. The header and then the spacer dock
        // along the top, leaving the details box to fill the rest.
        body.Controls.Add(buttons);
        ContentPanel.Controls.Add(body);
        ClientSize = new Size(DialogWidth, height + 40);
    }

    internal static DialogResult Show(IWin32Window? owner, MessageDialog dialog)
    {
        // The dialog is disposed once the modal loop returns, so a caller can't show the same
        // instance twice.
        using (dialog)
            return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }

    /// <summary>أيقونة الرسالة بلون نوعها.</summary>
    private sealed class GlyphBox : Control
    {
        private readonly SrIcon _icon;
        private readonly AccentRole _accent;

        public GlyphBox(SrIcon icon, AccentRole accent)
        {
            _icon = icon;
            _accent = accent;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var (bg, fg) = _accent.Resolve(ThemeManager.Current);
            e.Graphics.Clear(SrButton.ParentColor(this));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A 44-pixel circle centred in the box; Math.Max keeps its top from going above 0 when
            // the box is shorter than 44.
            var circle = new Rectangle((Width - 44) / 2, Math.Max(0, (Height - 44) / 2), 44, 44);
            using (var brush = new SolidBrush(bg))
                e.Graphics.FillEllipse(brush, circle);
            SrIconRenderer.Draw(e.Graphics, _icon, circle, fg, 22);
        }
    }
}
