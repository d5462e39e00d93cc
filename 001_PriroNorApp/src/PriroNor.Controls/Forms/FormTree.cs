/*
 * Walks a control tree and, for each control not seen before, records it in Prepared. When the
 * theme is right-to-left it mirrors the control's horizontal layout, and on containers it hooks
 * ControlAdded so children added later also go through Prepare. Prepare then themes the tree with
 * plainOnly set. Each control must be mirrored only once, since a second pass would flip it back.
 * The Prepared table ensures this, and ConditionalWeakTable does not keep disposed controls alive.
 */
using System.Runtime.CompilerServices;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls.Forms;

/// <summary>
/// يهيّئ عناصر النافذة: يلوّن العناصر العادية، ويقلب التخطيط للعربية لأن Mono لا يعكس
/// التخطيط مع RightToLeftLayout. العناصر المضافة لاحقاً (الصفحات…) تُهيّأ بعد أن تكتمل خصائصها.
/// </summary>
internal static class FormTree
{
    /// <summary>
    /// The value is only a non-null marker; what counts is whether the key is present.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> Prepared = new();
    /// <summary>
    /// The bounds that FlipInTable last produced for each control inside a table.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, StrongBox<Rectangle>> Placed = new();

    internal static void Prepare(Control root)
    {
        Visit(root);
        ThemeManager.ApplyTree(root, ThemeManager.Current, plainOnly: true);
    }

    private static void Visit(Control control)
    {
        // Only these types are walked into and hooked for later additions. Children of other
        // controls are neither visited nor mirrored.
        var container = control is Form or Panel or UserControl or GroupBox or SplitContainer or TabControl;
        if (!Prepared.TryGetValue(control, out _))
        {
            Prepared.Add(control, Prepared);
            if (ThemeManager.RightToLeft) Mirror(control);
            if (container) control.ControlAdded += OnControlAdded;
        }
        if (container)
            foreach (Control child in control.Controls)
                Visit(child);
    }

    private static void OnControlAdded(object? sender, ControlEventArgs e)
    {
        var form = ((Control)sender!).FindForm();
        // Nothing is queued when the form has no handle yet or is disposed. The queued call checks
        // again whether the child was disposed in the meantime.
        if (form is { IsHandleCreated: true, IsDisposed: false })
            form.BeginInvoke(new MethodInvoker(() =>
            {
                if (!e.Control.IsDisposed) Prepare(e.Control);
            }));
    }

    /// <summary>يعكس ما يخص العنصر نفسه أفقياً: الرصف والحشوة ومحاذاة النص وموضعه في أبيه.</summary>
    private static void Mirror(Control control)
    {
        control.Padding = Swap(control.Padding);
        switch (control)
        {
            case FlowLayoutPanel flow when flow.FlowDirection is FlowDirection.LeftToRight or FlowDirection.RightToLeft:
                flow.FlowDirection = flow.FlowDirection == FlowDirection.LeftToRight ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                break;
            case Label label:
                label.TextAlign = Swap(label.TextAlign);
                break;
            case CheckBox box:
                box.TextAlign = Swap(box.TextAlign);
                box.CheckAlign = Swap(box.CheckAlign);
                break;
            case RadioButton radio:
                radio.TextAlign = Swap(radio.TextAlign);
                radio.CheckAlign = Swap(radio.CheckAlign);
                break;
        }

        switch (control.Parent)
        {
            case null:
                break;
            case FlowLayoutPanel:
                control.Margin = Swap(control.Margin);
                break;
            case TableLayoutPanel:
                // الجدول يضع الخلايا من اليسار في كل تخطيط، فيُقلب موضع كل خلية بعده.
                control.LocationChanged += FlipInTable;
                control.SizeChanged += FlipInTable;
                FlipInTable(control, EventArgs.Empty);
                break;
            // An undocked control moves to the mirrored x: in a parent 800 wide, a control
            // spanning 20 to 120 moves to start at 680. An anchor on exactly one side swaps to the
            // other side; anchors on both sides or neither stay as they are.
            case var parent when control.Dock == DockStyle.None:
                control.Left = parent.ClientSize.Width - control.Right;
                var sides = control.Anchor & (AnchorStyles.Left | AnchorStyles.Right);
                if (sides is AnchorStyles.Left or AnchorStyles.Right)
                    control.Anchor ^= AnchorStyles.Left | AnchorStyles.Right;
                break;
            // Left and right docks swap; Top, Bottom and Fill are left alone. The None case above
            // is tested first, so this case only sees docked controls.
            case var _ when control.Dock is DockStyle.Left or DockStyle.Right:
                control.Dock = control.Dock == DockStyle.Left ? DockStyle.Right : DockStyle.Left;
                break;
        }
    }

    private static void FlipInTable(object? sender, EventArgs e)
    {
        var control = (Control)sender!;
        if (control.Parent is not TableLayoutPanel table) return;
        var placed = Placed.GetOrCreateValue(control);
        // Returns when the bounds equal what this method last set, so the LocationChanged event
        // raised by its own move does nothing.
        if (control.Bounds == placed.Value) return;
        var area = table.DisplayRectangle;
        // Example: a display area from 0 to 600 and a control from 10 to 110 gives x = 490.
        var x = area.Left + area.Right - control.Right;
        placed.Value = new Rectangle(x, control.Top, control.Width, control.Height);
        if (x == control.Left) return;
        table.SuspendLayout();
        control.Left = x;
        // Passing false resumes layout without running a layout pass straight away.
        table.ResumeLayout(false);
    }

    private static Padding Swap(Padding p) => new(p.Right, p.Top, p.Left, p.Bottom);

    private static ContentAlignment Swap(ContentAlignment align)
    {
        var value = (int)align;
        // ContentAlignment uses one bit per cell: the left column is in 0x111, the centre in 0x222
        // and the right in 0x444. The shifts swap left and right within each row, so MiddleLeft
        // (0x10) becomes MiddleRight (0x40).
        return (ContentAlignment)((value & 0x111) << 2 | (value & 0x444) >> 2 | (value & 0x222));
    }
}
