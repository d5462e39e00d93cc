/*
 * Lists the icons the interface can show and draws any of them as Unicode text centred in a
 * rectangle. Alias names share the value of a base icon, so an alias such as Trash draws exactly
 * what Delete draws. Fonts are cached per pixel size and kept for the life of the process.
 */
namespace PriroNor.Controls.Theming;

/// <summary>أيقونات الواجهة؛ الأسماء المترادفة تشير إلى الأيقونة نفسها.</summary>
public enum SrIcon
{
    /// <summary>
    /// Base icons take consecutive values from zero in declaration order. Inserting a name here
    /// therefore shifts the value of every later icon and of the aliases tied to it.
    /// </summary>
    Add, AlarmClock, ArrowUpRightFromSquare, ArrowsRotate, Bars, Book, BookOpen, Building,
    Calendar, CalendarX, ChalkboardUser, ChartColumn, ChartLine, Check, CheckDouble, Checklist,
    CircleHalfStroke, Close, Coins, Dashboard, Delete, Download, ExcelOut, Eye, Family, FileCircle,
    FileText, FileUp, FloppyDisk, FolderOpen, Gear, Hash, IdCard, Image, List, Lock, MessageSquare,
    Mobile, Palette, PaperPlane, Pen2, Person, PersonOff, Play, Print, Refresh, Reports, Sliders,
    Sort, TeacherAccount, UserCheck, UserPlus, Wand, Warning, Wifi, WindowRestore,

    /// <summary>
    /// Each alias is the same value as its base, so a switch over both would repeat a case. Glyph
    /// therefore lists base names only.
    /// </summary>
    Plus = Add,
    ExternalLink = ArrowUpRightFromSquare, OpenInNew = ArrowUpRightFromSquare,
    RefreshCw = Refresh, Loop = Refresh,
    CalendarDays = Calendar,
    Cancel = Close, X = Close,
    Done = Check,
    ListCheck = Checklist,
    Trash = Delete, Trash2 = Delete, TrashCan = Delete, Remove = Delete,
    FileDownload = Download, CloudArrowDown = Download,
    FileExcel = ExcelOut,
    ExclamationTriangle = Warning,
    Users = Family, UsersRound = Family, StudentGroup = Family,
    FilePdf = FileText, FileLines = FileText,
    UploadCloud = FileUp, Import = FileUp,
    Save = FloppyDisk,
    SlidersHorizontal = Sliders,
}

/// <summary>يرسم الأيقونات رموزاً من خطوط يونيكود المثبّتة.</summary>
public static class SrIconRenderer
{
    /// <summary>
    /// Draw builds fonts only from the first family; SourceName reports the list as a whole.
    /// </summary>
    private static readonly string[] Families = { "DejaVu Sans", "Noto Sans Symbols2" };
    /// <summary>
    /// Keyed by the exact float pixel size, so 16f and 16.5f create two separate fonts.
    /// </summary>
    private static readonly Dictionary<float, Font> Fonts = new();

    /// <summary>مصدر الأيقونات، يُعرض في معلومات النظام.</summary>
    public static string SourceName => string.Join(" + ", Families) + " (رموز يونيكود)";

    internal static void Draw(Graphics g, SrIcon icon, Rectangle bounds, Color color, float pixelSize)
    {
        // Creates the font on the first use of a size and stores it. The brush and format below
        // are made and disposed on every call.
        if (!Fonts.TryGetValue(pixelSize, out var font))
            Fonts[pixelSize] = font = new Font(Families[0], pixelSize, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        // Centring on both axes places the glyph in the middle of bounds whatever its width.
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(Glyph(icon), font, brush, bounds, format);
    }

    /// <summary>
    /// Some icons map to a sequence of two symbols. Any value not listed, including undefined
    /// numbers, gets the glyph in the last arm.
    /// </summary>
    private static string Glyph(SrIcon icon) => icon switch
    {
        SrIcon.Add => "\u271A",
        SrIcon.AlarmClock => "\u25F7",
        SrIcon.ArrowUpRightFromSquare => "\u2197",
        SrIcon.ArrowsRotate or SrIcon.Refresh => "\u27F3",
        SrIcon.Bars => "\u2630",
        SrIcon.Book or SrIcon.BookOpen => "\U0001F56E",
        SrIcon.Building => "\U0001F3DB",
        SrIcon.Calendar => "\U0001F5D3",
        SrIcon.CalendarX => "\u22A0",
        SrIcon.ChalkboardUser or SrIcon.TeacherAccount => "\U0001F393",
        SrIcon.ChartColumn => "\U0001F4CA",
        SrIcon.ChartLine => "\U0001F4C8",
        SrIcon.Check => "\u2714",
        SrIcon.CheckDouble => "\u2714\u2714",
        SrIcon.Checklist => "\u2611",
        SrIcon.CircleHalfStroke => "\u25D0",
        SrIcon.Close => "\u2715",
        SrIcon.Coins => "\u26C1",
        SrIcon.Dashboard => "\u25A6",
        SrIcon.Delete => "\U0001F5D1",
        SrIcon.Download => "\u2B07",
        SrIcon.ExcelOut => "\u229E",
        SrIcon.Eye => "\U0001F441",
        SrIcon.Family => "\U0001F46A",
        SrIcon.FileCircle => "\U0001F5CB",
        SrIcon.FileText => "\U0001F5CE",
        SrIcon.FileUp => "\u2B06",
        SrIcon.FloppyDisk => "\U0001F5AB",
        SrIcon.FolderOpen => "\U0001F5C1",
        SrIcon.Gear => "\u2699",
        SrIcon.Hash => "#",
        SrIcon.IdCard => "\u25AD",
        SrIcon.Image => "\U0001F5BC",
        SrIcon.List => "\u2263",
        SrIcon.Lock => "\U0001F512",
        SrIcon.MessageSquare => "\U0001F5E8",
        SrIcon.Mobile => "\u25AF",
        SrIcon.Palette => "\U0001F58C",
        SrIcon.PaperPlane => "\u2708",
        SrIcon.Pen2 => "\u270E",
        SrIcon.Person => "\U0001F6B9",
        SrIcon.PersonOff => "\u2298",
        SrIcon.Play => "\u25B6",
        SrIcon.Print => "\U0001F5A8",
        SrIcon.Reports => "\U0001F4CB",
        SrIcon.Sliders => "\u2637",
        SrIcon.Sort => "\u21C5",
        SrIcon.UserCheck => "\U0001F6B9\u2714",
        SrIcon.UserPlus => "\U0001F6B9\u271A",
        SrIcon.Wand => "\u2605",
        SrIcon.Warning => "\u26A0",
        SrIcon.Wifi => "\u224B",
        SrIcon.WindowRestore => "\u2750",
        _ => "\u2022",
    };
}
