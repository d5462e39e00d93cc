// Stands in for QuestPDF's single-child elements: padding, background, border, alignment, size constraints,
// direction, rotation, page break, line, image and layers.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class Padding : Wrapper
{
    public float Left { get; init; }
    public float Top { get; init; }
    public float Right { get; init; }
    public float Bottom { get; init; }

    private Size Inner(Size space) =>
        new(Math.Max(0, space.Width - Left - Right), Math.Max(0, space.Height - Top - Bottom));

    internal override SpacePlan Measure(Size space, PageContext context)
    {
        if (!context.Force && (space.Width - Left - Right < -SpacePlan.Epsilon || space.Height - Top - Bottom < -SpacePlan.Epsilon))
            return SpacePlan.Wrap;
        var plan = Slot.Measure(Inner(space), context);
        return plan.IsWrap ? plan : plan with { Width = plan.Width + Left + Right, Height = plan.Height + Top + Bottom };
    }

    internal override void Draw(Size space, PageContext context) =>
        context.At(Left, Top, () => Slot.Draw(Inner(space), context));
}

internal sealed class Background : Wrapper
{
    public Color Color { get; init; }

    internal override SpacePlan Measure(Size space, PageContext context) => Slot.Measure(space, context);

    internal override void Draw(Size space, PageContext context)
    {
        context.Fill(SKRect.Create(0, 0, space.Width, space.Height), Color);
        Slot.Draw(space, context);
    }
}

/// <summary>Lines centred on the edges; they take no space of their own.</summary>
internal sealed class Border : Wrapper
{
    public float Left { get; set; }
    public float Top { get; set; }
    public float Right { get; set; }
    public float Bottom { get; set; }
    public Color Color { get; set; } = "#000000";

    internal override SpacePlan Measure(Size space, PageContext context) => Slot.Measure(space, context);

    internal override void Draw(Size space, PageContext context)
    {
        Slot.Draw(space, context);
        float w = space.Width, h = space.Height;
        context.Fill(new SKRect(-Left / 2, -Top / 2, w + Right / 2, Top / 2), Color);
        context.Fill(new SKRect(-Left / 2, h - Bottom / 2, w + Right / 2, h + Bottom / 2), Color);
        context.Fill(new SKRect(-Left / 2, -Top / 2, Left / 2, h + Bottom / 2), Color);
        context.Fill(new SKRect(w - Right / 2, -Top / 2, w + Right / 2, h + Bottom / 2), Color);
    }
}

/// <summary>Places its content at its measured size; 0 = left/top, 0.5 = centre, 1 = right/bottom (physical sides).</summary>
internal sealed class Alignment : Wrapper
{
    public float? Horizontal { get; init; }
    public float? Vertical { get; init; }

    internal override SpacePlan Measure(Size space, PageContext context) => Slot.Measure(space, context);

    internal override void Draw(Size space, PageContext context)
    {
        var plan = Slot.Measure(space, context);
        if (plan.IsWrap)
            return;
        var width = Horizontal.HasValue ? Math.Min(plan.Width, space.Width) : space.Width;
        var height = Vertical.HasValue ? Math.Min(plan.Height, space.Height) : space.Height;
        var x = (space.Width - width) * (Horizontal ?? 0);
        var y = (space.Height - height) * (Vertical ?? 0);
        context.At(x, y, () => Slot.Draw(new Size(width, height), context));
    }
}

internal sealed class Constrained : Wrapper
{
    public float? MinWidth { get; init; }
    public float? MaxWidth { get; init; }
    public float? MinHeight { get; init; }
    public float? MaxHeight { get; init; }

    private Size Inner(Size space) =>
        new(Math.Min(space.Width, MaxWidth ?? float.MaxValue), Math.Min(space.Height, MaxHeight ?? float.MaxValue));

    internal override SpacePlan Measure(Size space, PageContext context)
    {
        if (!context.Force && (MinWidth > space.Width + SpacePlan.Epsilon || MinHeight > space.Height + SpacePlan.Epsilon))
            return SpacePlan.Wrap;
        var inner = Inner(space);
        var plan = Slot.Measure(inner, context);
        if (plan.IsWrap)
        {
            // Content taller than a fixed box overflows it rather than moving the box to another page.
            if (MaxHeight is not { } fixedHeight || fixedHeight > space.Height + SpacePlan.Epsilon)
                return plan;
            plan = SpacePlan.Full(inner.Width, fixedHeight);
        }
        var width = Math.Min(Math.Max(plan.Width, MinWidth ?? 0), MaxWidth ?? float.MaxValue);
        var height = Math.Min(Math.Max(plan.Height, MinHeight ?? 0), MaxHeight ?? float.MaxValue);
        return plan with { Width = width, Height = height };
    }

    internal override void Draw(Size space, PageContext context)
    {
        var inner = Inner(space);
        var x = Rtl ? space.Width - inner.Width : 0;
        context.At(x, 0, () => Slot.Draw(inner, context));
    }
}

internal sealed class Direction : Wrapper
{
    public bool RightToLeft { get; init; }

    internal override void Prepare(bool rtl, TextStyle style) => base.Prepare(RightToLeft, style);

    internal override SpacePlan Measure(Size space, PageContext context) => Slot.Measure(space, context);

    internal override void Draw(Size space, PageContext context) => Slot.Draw(space, context);
}

/// <summary>Turns its content a quarter counter-clockwise, so text runs upwards.</summary>
internal sealed class RotateLeft : Wrapper
{
    internal override SpacePlan Measure(Size space, PageContext context)
    {
        var plan = Slot.Measure(new Size(space.Height, space.Width), context);
        return plan with { Width = plan.Height, Height = plan.Width };
    }

    internal override void Draw(Size space, PageContext context)
    {
        if (context.Canvas is not { } canvas)
        {
            Slot.Draw(new Size(space.Height, space.Width), context);
            return;
        }
        canvas.Save();
        canvas.Translate(0, space.Height);
        canvas.RotateDegrees(-90);
        Slot.Draw(new Size(space.Height, space.Width), context);
        canvas.Restore();
    }
}

internal sealed class PageBreak : Element
{
    private bool broken;

    internal override void Reset() => broken = false;

    internal override SpacePlan Measure(Size space, PageContext context) =>
        broken ? SpacePlan.Full(0, 0) : SpacePlan.Partial(0, 0);

    internal override void Draw(Size space, PageContext context) => broken = true;
}

internal sealed class Line : Element
{
    public float Thickness { get; init; }
    public Color Color { get; set; } = "#000000";

    internal override SpacePlan Measure(Size space, PageContext context) =>
        Thickness > space.Height + SpacePlan.Epsilon && !context.Force ? SpacePlan.Wrap : SpacePlan.Full(0, Thickness);

    internal override void Draw(Size space, PageContext context) =>
        context.Fill(SKRect.Create(0, 0, space.Width, Thickness), Color);
}

/// <summary>A PNG or JPEG image, scaled to the width (default) or into the whole area, keeping its proportions.</summary>
internal sealed class Image(byte[] data) : Element
{
    private SKImage? image;
    private bool decoded;

    public bool FitArea { get; set; }

    private SKImage? Decoded
    {
        get
        {
            if (!decoded)
            {
                decoded = true;
                image = SKImage.FromEncodedData(data);
            }
            return image;
        }
    }

    private Size Scaled(Size space, bool area)
    {
        if (Decoded is not { } img || img.Width == 0 || img.Height == 0)
            return new Size(0, 0);
        var scale = area ? Math.Min(space.Width / img.Width, space.Height / img.Height) : space.Width / img.Width;
        return new Size(img.Width * scale, img.Height * scale);
    }

    internal override SpacePlan Measure(Size space, PageContext context)
    {
        var size = Scaled(space, FitArea);
        if (size.Height > space.Height + SpacePlan.Epsilon)
        {
            if (!context.Force)
                return SpacePlan.Wrap;
            size = Scaled(space, true);
        }
        return SpacePlan.Full(size.Width, size.Height);
    }

    internal override void Draw(Size space, PageContext context)
    {
        var size = Scaled(space, FitArea);
        if (size.Height > space.Height + SpacePlan.Epsilon)
            size = Scaled(space, true);
        if (context.Canvas is null || Decoded is null || size.Width <= 0)
            return;
        var x = Rtl ? space.Width - size.Width : 0;
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        context.Canvas.DrawImage(Decoded, SKRect.Create(x, 0, size.Width, size.Height), paint);
    }
}

/// <summary>Layers drawn over each other in order; the primary one decides the size.</summary>
internal sealed class Layers : Element
{
    internal List<(Container Slot, bool Primary)> Items { get; } = [];

    internal override IEnumerable<Element> Children => Items.Select(x => (Element)x.Slot);

    /// <summary>
    /// With no primary layer this stub falls back to the first layer, unlike QuestPDF, which throws
    /// unless exactly one layer is primary.
    /// </summary>
    private Element Primary => Items.FirstOrDefault(x => x.Primary).Slot ?? Items[0].Slot;

    internal override SpacePlan Measure(Size space, PageContext context) =>
        Items.Count == 0 ? SpacePlan.Full(0, 0) : Primary.Measure(space, context);

    internal override void Draw(Size space, PageContext context)
    {
        foreach (var (slot, primary) in Items)
        {
            if (!primary)
                slot.Reset();
            slot.Draw(space, context);
        }
    }
}
