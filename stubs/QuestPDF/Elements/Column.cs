// Stands in for QuestPDF's Column: items stacked downwards, continuing on the next page where one stops.
namespace QuestPDF.Elements;

internal sealed class Column : Element
{
    private int first;

    internal List<Container> Items { get; } = [];
    internal float Spacing { get; set; }

    internal override IEnumerable<Element> Children => Items;

    internal override void Reset()
    {
        base.Reset();
        first = 0;
    }

    internal override SpacePlan Measure(Size space, PageContext context) => Layout(space, context, false);

    internal override void Draw(Size space, PageContext context) => Layout(space, context, true);

    /// <summary>Measures the items that fit, and draws them when <paramref name="draw"/> is set.</summary>
    private SpacePlan Layout(Size space, PageContext context, bool draw)
    {
        var force = context.Force;
        try
        {
            float height = 0, width = 0;
            for (var i = first; i < Items.Count; i++)
            {
                var gap = height > 0 ? Spacing : 0;
                var item = Items[i];
                var plan = item.Measure(new Size(space.Width, Math.Max(0, space.Height - height - gap)), context);
                if (plan.IsWrap)
                    return i == first ? SpacePlan.Wrap : SpacePlan.Partial(width, height);
                var top = plan.Height > 0 ? height + gap : height;
                if (draw)
                {
                    context.At(0, top, () => item.Draw(new Size(space.Width, plan.Height), context));
                    if (plan.Kind == Fit.Full)
                        first = i + 1;
                }
                height = top + plan.Height;
                width = Math.Max(width, plan.Width);
                if (plan.Kind == Fit.Partial)
                    return SpacePlan.Partial(width, height);
                // Only the first item on an empty page is forced in.
                context.Force = false;
            }
            return SpacePlan.Full(width, height);
        }
        finally
        {
            context.Force = force;
        }
    }
}
