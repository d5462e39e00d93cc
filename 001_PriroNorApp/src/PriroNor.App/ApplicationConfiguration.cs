/// <summary>
/// Sets process-wide Windows Forms defaults: visual styles, GDI-based text rendering, per-monitor
/// DPI awareness and a 9-point Segoe UI default font.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before the first window is created, or Windows Forms throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        System.Windows.Forms.Application.SetDefaultFont(new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point));
    }
}
