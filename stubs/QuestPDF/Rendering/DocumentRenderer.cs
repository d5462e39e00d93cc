// Stands in for QuestPDF's document generation: lays the pages out (once to count them, once to draw)
// and draws them through SkiaSharp's PDF backend.
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Rendering;

internal static class DocumentRenderer
{
    private static readonly object Gate = new();

    public static void Render(IDocument document, Stream output)
    {
        lock (Gate)
        {
            var total = Layout(document, null, 0);
            var metadata = document.GetMetadata();
            using var pdf = SKDocument.CreatePdf(output, new SKDocumentPdfMetadata
            {
                Title = metadata.Title ?? "",
                Author = metadata.Author ?? "",
                Subject = metadata.Subject ?? "",
                Creator = metadata.Creator ?? "",
                Creation = metadata.CreationDate.DateTime,
                Modified = metadata.CreationDate.DateTime,
                RasterDpi = 300,
                EncodingQuality = 90
            });
            Layout(document, pdf, total);
            pdf.Close();
        }
    }

    /// <summary>Lays out every page; draws them when <paramref name="pdf"/> is given. Returns the page count.</summary>
    private static int Layout(IDocument document, SKDocument? pdf, int totalPages)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        var number = 0;
        foreach (var page in container.Pages)
        {
            var style = page.TextStyle;
            page.HeaderSlot.Prepare(page.Rtl, style);
            page.ContentSlot.Prepare(page.Rtl, style);
            page.FooterSlot.Prepare(page.Rtl, style);
            var width = page.PageSize.Width - 2 * page.Margins;
            var height = page.PageSize.Height - 2 * page.Margins;
            bool done;
            do
            {
                number++;
                var canvas = pdf?.BeginPage(page.PageSize.Width, page.PageSize.Height);
                var context = new PageContext(canvas, number, totalPages);
                context.Fill(SKRect.Create(0, 0, page.PageSize.Width, page.PageSize.Height), page.Background);
                canvas?.Translate(page.Margins, page.Margins);
                page.HeaderSlot.Reset();
                page.FooterSlot.Reset();
                var header = Fixed(page.HeaderSlot, width, height, context);
                var footer = Fixed(page.FooterSlot, width, height - header, context);
                var space = new Size(width, Math.Max(0, height - header - footer));

                var plan = page.ContentSlot.Measure(space, context);
                if (plan.IsWrap)
                {
                    context.Force = true;
                    plan = page.ContentSlot.Measure(space, context);
                }
                // QuestPDF throws a DocumentLayoutException when content cannot be placed, but
                // this stub draws what remains, clipped to the content area, and ends the
                // document.
                if (plan.IsWrap)
                {
                    // Nothing can be placed even when forced: draw the rest unbounded and clipped, so the layout ends.
                    canvas?.Save();
                    canvas?.ClipRect(SKRect.Create(0, header, width, space.Height));
                    context.At(0, header, () => page.ContentSlot.Draw(new Size(width, PageContext.Unbounded), context));
                    canvas?.Restore();
                    done = true;
                }
                else
                {
                    context.At(0, header, () => page.ContentSlot.Draw(new Size(width, plan.Height), context));
                    done = plan.Kind == Fit.Full;
                }
                context.Force = false;
                context.At(0, 0, () => page.HeaderSlot.Draw(new Size(width, header), context));
                context.At(0, height - footer, () => page.FooterSlot.Draw(new Size(width, footer), context));
                pdf?.EndPage();
            }
            while (!done);
        }
        return number;
    }

    /// <summary>The height of a header or footer, which is drawn whole on every page.</summary>
    private static float Fixed(Container slot, float width, float height, PageContext context)
    {
        var plan = slot.Measure(new Size(width, height), context);
        // A header or footer too tall for the page is given height 0 here, where QuestPDF raises a
        // layout error.
        return plan.IsWrap ? 0 : plan.Height;
    }
}
