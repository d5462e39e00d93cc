using QuestPDF.Drawing;

namespace PriroNor.Reports.Infrastructure;

/// <summary>
/// The fonts the reports draw with: "Sakkal Majalla" is registered from its own files where the machine has
/// them, else from Noto Naskh Arabic. The "OMR" bubbles and the Code 39 bars are drawn by the PDF renderer.
/// </summary>
public static class ReportFonts
{
    public const string Barcode = "IDAutomationHC39M";

    private const string Code39Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    private static readonly object Gate = new();
    private static List<string>? registered;

    /// <summary>The font files registered for the reports.</summary>
    internal static IReadOnlyList<string> Files
    {
        get
        {
            EnsureRegistered();
            return registered!;
        }
    }

    public static void EnsureRegistered()
    {
        lock (Gate)
        {
            if (registered is not null) return;
            var files = new List<string>();
            Register(files, "Sakkal Majalla", Find("majalla.ttf", "NotoNaskhArabic-Regular.ttf"));
            Register(files, "Sakkal Majalla", Find("majallab.ttf", "NotoNaskhArabic-Bold.ttf"));
            registered = files;
        }
    }

    /// <summary>The value as Code 39 text between its start/stop stars; empty when nothing in it can be encoded.</summary>
    public static string ToCode39(string? value)
    {
        var body = new string((value ?? string.Empty).ToUpperInvariant().Where(c => Code39Alphabet.IndexOf(c) >= 0).ToArray()).Trim();
        return body.Length == 0 ? string.Empty : "*" + body + "*";
    }

    private static void Register(List<string> files, string family, string? path)
    {
        if (path is null) return;
        FontManager.RegisterFontWithCustomName(family, new MemoryStream(File.ReadAllBytes(path)));
        files.Add(path);
    }

    private static string? Find(params string[] names)
    {
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/usr/share/fonts",
            "/usr/local/share/fonts",
        };
        foreach (var name in names)
            foreach (var folder in folders.Where(f => f.Length > 0 && Directory.Exists(f)))
            {
                var hit = Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault();
                if (hit is not null) return hit;
            }
        return null;
    }
}
