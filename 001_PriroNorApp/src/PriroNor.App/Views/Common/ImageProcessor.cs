using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace PriroNor.App.Views.Common;

/// <summary>
/// Normalises a portrait before it is stored.
///
/// <para>Whatever the user picks — a 5 MB camera JPEG, a 60 KB selfie — is decoded, capped
/// to a sensible size, and re-encoded as PNG, so the database always holds a small,
/// uniform PNG.</para>
///
/// <para>It only ever shrinks. A portrait already within <c>maxDimension</c> is re-encoded
/// at its own size rather than enlarged, which would only blur it.</para>
/// </summary>
public static class ImageProcessor
{
    /// <summary>
    /// Reads the image at <paramref name="path"/>, scales it down to fit inside a
    /// <c>maxDimension</c> x <c>maxDimension</c> box (preserving aspect), and returns it
    /// as PNG bytes.
    /// </summary>
    public static byte[] ResizeToPng(string path, int maxDimension)
    {
        using var source = Image.FromFile(path);
        // For example, a 4000x3000 photo with maxDimension 512 gives min(0.128, 0.171) = 0.128, so
        // it becomes 512x384.
        var ratio = Math.Min(
            (double)maxDimension / source.Width,
            (double)maxDimension / source.Height);

        // Never scale up — that would only blur a small portrait.
        if (ratio >= 1.0)
        {
            // This is still re-encoded, so the result is always PNG bytes.
            return ToPng(source);
        }

        // The floor of 1 keeps very thin images valid: 5000x2 at ratio 0.1 would otherwise round
        // to a height of 0. A maxDimension of zero or less also ends at 1x1.
        var width = Math.Max(1, (int)Math.Round(source.Width * ratio));
        var height = Math.Max(1, (int)Math.Round(source.Height * ratio));

        using var target = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        // This gives every stored portrait the same DPI, whatever the source file said.
        target.SetResolution(96, 96);

        using (var g = Graphics.FromImage(target))
        {
            // SourceCopy writes source pixels and alpha as they are instead of blending them onto
            // the blank target.
            g.CompositingMode = CompositingMode.SourceCopy;

            // High-quality settings keep fine detail when shrinking a large photo.
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using var attributes = new ImageAttributes();
            attributes.SetWrapMode(WrapMode.TileFlipXY);   // no transparent fringe at the edges

            g.DrawImage(source,
                new Rectangle(0, 0, width, height),
                0, 0, source.Width, source.Height,
                GraphicsUnit.Pixel,
                attributes);
        }

        return ToPng(target);
    }

    private static byte[] ToPng(Image image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>Decodes stored bytes back into an <see cref="Image"/>; null if they are empty or unreadable.</summary>
    public static Image? FromBytes(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(bytes);
            using var source = Image.FromStream(stream);

            // Image.FromStream keeps the stream open and ties the bitmap's lifetime to it,
            // so hand back a detached copy.
            return new Bitmap(source);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
