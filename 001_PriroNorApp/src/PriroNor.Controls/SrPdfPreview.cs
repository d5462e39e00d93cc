/*
 * Renders every page of a PDF into bitmaps through Docnet's PDFium reader and shows them as
 * PictureBox children in one scrolling column, centred and no wider than the panel. The same
 * Render path runs at 1.5 scale for the screen and at 2.0 for printing. Print pages are rendered
 * fresh and disposed once the print dialog is done. When the native library cannot load or the
 * file cannot be read, IsAvailable becomes false and the panel paints a hint instead;
 * OpenExternally hands the path to the system shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls;

/// <summary>
/// معاينة ملف PDF داخل التطبيق: صفحاته صوراً تُرسم بمكتبة PDFium (حزمة Docnet.Core)،
/// مع الطباعة والفتح في عارض النظام.
/// </summary>
public class SrPdfPreview : Panel, IThemedControl
{
    /// <summary>
    /// Scale factors passed to PageDimensions; the 2.0 print render yields larger bitmaps than the
    /// 1.5 preview.
    /// </summary>
    private const double PreviewScale = 1.5;
    private const double PrintScale = 2.0;
    /// <summary>
    /// Holds the page boxes; ClearPages disposes each box together with its image.
    /// </summary>
    private readonly List<PictureBox> _pages = new();
    private string? _path;

    public SrPdfPreview()
    {
        AutoScroll = true;
        ApplyTheme(ThemeManager.Current);
    }

    /// <summary>تُعرض الصفحات داخل التطبيق؛ وإلا فالملف يُفتح خارجياً.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>يتحقق من تحميل مكتبة العرض. مجلد البيانات لا يلزمها.</summary>
    public Task InitializeAsync(string userDataFolder)
    {
        try
        {
            // Reading DocLib.Instance makes the native library load, so a missing or mismatched
            // PDFium surfaces here as one of the exceptions CannotRender accepts.
            _ = DocLib.Instance;
            IsAvailable = true;
        }
        catch (Exception ex) when (CannotRender(ex))
        {
            IsAvailable = false;
        }
        return Task.CompletedTask;
    }

    public void Show(string pdfPath)
    {
        _path = pdfPath;
        // Old pages are disposed first. If rendering fails, the list stays empty, and because
        // _path is already set, OnPaint shows the open-externally hint.
        ClearPages();
        try
        {
            // Render either returns the full list or throws, so either all pages are added or
            // none.
            foreach (var image in Render(pdfPath, PreviewScale))
                _pages.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White });
            IsAvailable = true;
        }
        catch (Exception ex) when (CannotRender(ex))
        {
            IsAvailable = false;
        }
        SuspendLayout();
        Controls.AddRange(_pages.ToArray());
        // Scroll is reset to the top; ResumeLayout then triggers OnLayout, which positions the new
        // pages.
        AutoScrollPosition = Point.Empty;
        ResumeLayout();
        Invalidate();
    }

    /// <summary>يطبع الملف المعروض على الطابعة التي يختارها المستخدم.</summary>
    public void Print()
    {
        if (_path is null) return;
        // Starts as an empty list so the finally block has something to walk even when Render
        // throws.
        var pages = new List<Bitmap>();
        try
        {
            pages = Render(_path, PrintScale);
            using var document = new PrintDocument { DocumentName = Path.GetFileName(_path) };
            // Orientation is taken from the first page only: landscape when it is wider than tall.
            // An empty document stays portrait.
            document.DefaultPageSettings.Landscape = pages.Count > 0 && pages[0].Width > pages[0].Height;
            var next = 0;
            document.PrintPage += (_, e) =>
            {
                var page = pages[next++];
                var area = e.PageBounds;
                // Mono لا يقلب حدود الورقة مع الاتجاه العرضي.
                if (e.PageSettings.Landscape && area.Height > area.Width) area = new Rectangle(area.X, area.Y, area.Height, area.Width);
                // Fits the bitmap by the smaller ratio, without distortion, from the page's
                // top-left. Example: a 1240×1754 bitmap on an 827×1169 page gives min(0.667,
                // 0.666) = 0.666.
                var scale = Math.Min((float)area.Width / page.Width, (float)area.Height / page.Height);
                e.Graphics!.DrawImage(page, area.X, area.Y, page.Width * scale, page.Height * scale);
                e.HasMorePages = next < pages.Count;
            };
            using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
            // Printing happens only if the user confirms; the bitmaps are disposed in finally
            // either way.
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) document.Print();
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or InvalidOperationException || CannotRender(ex))
        {
            // Printer errors and rendering failures end in an error dialog showing the exception
            // message instead of propagating.
            SrDialog.Error(FindForm(), "تعذّرت الطباعة", ex.Message);
        }
        finally
        {
            foreach (var page in pages) page.Dispose();
        }
    }

    /// <summary>يفتح الملف المعروض في عارض PDF في النظام.</summary>
    public void OpenExternally()
    {
        if (_path is null) return;
        try
        {
            // The shell opens the path with the system's associated program. The returned Process,
            // if there is one, is disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            SrDialog.Error(FindForm(), "تعذّر فتح الملف", ex.Message, _path);
        }
    }

    public void ApplyTheme(AppTheme theme) => BackColor = theme.SurfaceAlt;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        PlacePages();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The message is painted only when there are no pages: "no preview yet" before any Show,
        // otherwise the hint to open the file externally.
        if (_pages.Count > 0) return;
        using var brush = new SolidBrush(ThemeManager.Current.TextMuted);
        using var format = SrLabel.TextFormat(ContentAlignment.MiddleCenter);
        e.Graphics.DrawString(_path is null ? "لا توجد معاينة بعد" : "تعذّر عرض الملف هنا — افتحه خارجياً",
            AppFonts.Shared(10f), brush, ClientRectangle, format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) ClearPages();
        base.Dispose(disposing);
    }

    /// <summary>الصفحات بعرض اللوحة (دون تكبير)، في عمود واحد وسطها.</summary>
    private void PlacePages()
    {
        // Positions start from the scroll offset so that scrolled content keeps its place. Each
        // page is capped at the panel width minus 40 but is at least 50 wide, keeps its
        // proportions, and has 16-pixel gaps. Example: a 900×1270 image in a 700-wide panel
        // becomes 660×931.
        var y = AutoScrollPosition.Y + 16;
        foreach (var page in _pages)
        {
            var image = page.Image!;
            var width = Math.Max(50, Math.Min(image.Width, ClientSize.Width - 40));
            var height = image.Height * width / image.Width;
            page.SetBounds((ClientSize.Width - width) / 2 + AutoScrollPosition.X, y, width, height);
            y += height + 16;
        }
    }

    private void ClearPages()
    {
        // The list is copied and cleared before any control is removed. Each image is disposed
        // before its box.
        var pages = _pages.ToArray();
        _pages.Clear();
        foreach (var page in pages)
        {
            Controls.Remove(page);
            page.Image?.Dispose();
            page.Dispose();
        }
    }

    /// <summary>مكتبة PDFium غير موجودة، أو الملف لا يُقرأ.</summary>
    private static bool CannotRender(Exception ex) =>
        ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or TypeInitializationException or DocnetException;

    private static List<Bitmap> Render(string path, double scale)
    {
        var result = new List<Bitmap>();
        // Each call opens its own document reader at the requested scale.
        using var document = DocLib.Instance.GetDocReader(path, new PageDimensions(scale));
        for (var i = 0; i < document.GetPageCount(); i++)
        {
            using var reader = document.GetPageReader(i);
            result.Add(ToBitmap(reader.GetImage(), reader.GetPageWidth(), reader.GetPageHeight()));
        }
        return result;
    }

    /// <summary>صورة الصفحة (BGRA بخلفية شفافة) على ورقة بيضاء.</summary>
    private static Bitmap ToBitmap(byte[] bgra, int width, int height)
    {
        // PDFium rows are packed at width × 4 bytes, while Bitmap rows can be padded to Stride, so
        // rows are copied one at a time. Format32bppArgb is stored as B,G,R,A in memory, so the
        // bytes copy unchanged.
        using var raw = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = raw.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, raw.PixelFormat);
        for (var row = 0; row < height; row++)
            Marshal.Copy(bgra, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
        raw.UnlockBits(data);
        // The transparent render is drawn onto a bitmap cleared to white, so empty areas show and
        // print as white paper.
        var page = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(page);
        g.Clear(Color.White);
        g.DrawImageUnscaled(raw, 0, 0);
        return page;
    }
}
