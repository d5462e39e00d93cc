using System.Text.Json;
using Serilog;
using PriroNor.Controls.Theming;

namespace PriroNor.App.Shell;

/// <summary>
/// المظهر المحفوظ للشريط الجانبي — الوضع الداكن / الفاتح، وطيّ
/// الشريط، ومجموعة القائمة المفتوحة.
///
/// يُحفظ في ملف JSON داخل مجلد بيانات التطبيق. كل قراءة أو كتابة
/// تلتقط استثناءاتها وتكمل بقيمة افتراضية — فلا يعطِّل غياب الملف أو
/// فساده بدء التطبيق.
/// </summary>
internal sealed record ShellPreferences(
    ThemeMode Theme = ThemeMode.Dark,
    bool SidebarCollapsed = false,
    string? ExpandedGroup = null)
{
    /// <summary>مسار ملف المظهر داخل مجلد بيانات التطبيق.</summary>
    private static string FilePath => Path.Combine(AppHost.DataDirectory, "appearance.json");

    /// <summary>يقرأ المظهر المحفوظ، أو الافتراضي إن تعذّرت القراءة.</summary>
    public static ShellPreferences Load()
    {
        try
        {
            // A missing file throws FileNotFoundException, which is an IOException, so a first run
            // lands in the catch below.
            string json = File.ReadAllText(FilePath);
            // A file holding the JSON literal null deserializes to null, so fall back to the
            // defaults.
            return JsonSerializer.Deserialize<ShellPreferences>(json) ?? new ShellPreferences();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ShellPreferences();
        }
    }

    /// <summary>يحفظ المظهر؛ الفشل يُسجَّل ولا يؤثر على الواجهة.</summary>
    public static void Save(ShellPreferences preferences)
    {
        try
        {
            // Does nothing if the folder exists. Without it, the first save throws
            // DirectoryNotFoundException.
            Directory.CreateDirectory(AppHost.DataDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(preferences));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "تعذر حفظ المظهر");
        }
    }
}
