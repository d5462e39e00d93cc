// Stands in for QuestPDF's Row: constant, relative and auto-sized items side by side, the first at the right
// when the content runs right to left.
namespace QuestPDF.Elements;

internal enum RowItemKind { Constant, Relative, Auto }

internal sealed class RowItem(RowItemKind kind, float size, Container slot)
{
    public RowItemKind Kind { get; } = kind;
    public float Size { get; } = size;
    public Container Slot { get; } = slot;
    public bool Done { get; set; }
}

internal sealed class Row : Element
{
    internal List<RowItem> Items { get; } = [];
    internal float Spacing { get; set; }

    internal override IEnumerable<Element> Children => Items.Select(x => x.Slot);

    internal override void Reset()
    {
        base.Reset();
        Items.ForEach(x => x.Done = false);
    }

    private float[] Widths(float available, PageContext context, out float total)
    {
        var widths = new float[Items.Count];
        var used = Spacing * Math.Max(0, Items.Count - 1);
        float weights = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (item.Kind == RowItemKind.Constant)
                used += widths[i] = item.Size;
            else if (item.Kind == RowItemKind.Relative)
                weights += item.Size;
        }
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind != RowItemKind.Auto)
                continue;
            var plan = Items[i].Slot.Measure(new Size(Math.Max(0, available - used), PageContext.Unbounded), context);
            used += widths[i] = plan.IsWrap ? 0 : plan.Width;
        }
        var rest = Math.Max(0, available - used);
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Relative && weights > 0)
                widths[i] = rest * Items[i].Size / weights;
        }
        total = weights > 0 ? Math.Max(available, used) : used;
        return widths;
    }

    internal override SpacePlan Measure(Size space, PageContext context)
    {
        var widths = Widths(space.Width, context, out var total);
        float height = 0;
        var partial = false;
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Done)
                continue;
            var plan = Items[i].Slot.Measure(new Size(widths[i], space.Height), context);
            if (plan.IsWrap)
                return SpacePlan.Wrap;
            height = Math.Max(height, plan.Height);
            partial |= plan.Kind == Fit.Partial;
        }
        return partial ? SpacePlan.Partial(total, height) : SpacePlan.Full(total, height);
    }

    internal override void Draw(Size space, PageContext context)
    {
        var widths = Widths(space.Width, context, out _);
        float offset = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            var size = new Size(widths[i], space.Height);
            var x = Rtl ? space.Width - offset - widths[i] : offset;
            offset += widths[i] + Spacing;
            if (item.Done)
                continue;
            var plan = item.Slot.Measure(size, context);
            if (plan.IsWrap)
                continue;
            context.At(x, 0, () => item.Slot.Draw(size, context));
            item.Done = plan.Kind == Fit.Full;
        }
    }
}
