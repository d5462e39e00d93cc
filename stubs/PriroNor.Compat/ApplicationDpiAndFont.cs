// Stands in for WinForms' Application.SetHighDpiMode / SetDefaultFont and HighDpiMode (.NET Core 3+),
// which net48 and Mono's System.Windows.Forms lack. Neither runtime can change them after start:
// DPI awareness comes from the manifest (Mono follows the X server), and the forms set their own font
// (SrForm: AppFonts), so both do nothing here.
namespace System.Windows.Forms
{
    public enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    public static class ApplicationDpiAndFont
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;

            public static void SetDefaultFont(Drawing.Font font) { }
        }
    }
}
