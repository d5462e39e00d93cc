using System.Runtime.InteropServices;

namespace PriroNor.Services.Devices;

/// <summary>
/// إعدادات جسر البصمة، تُحمَّل من القسم "Zk".
/// </summary>
public sealed class ZkBridgeOptions
{
    /// <summary>مسار الجسر، والنسبي منه يُحسب من مجلد البرنامج. ملف ‎.dll يُشغَّل عبر dotnet.</summary>
    public string BridgePath { get; set; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PriroNor.ZkBridge.exe" : "PriroNor.ZkBridge.dll";

    /// <summary>اسم الأنبوب؛ يحمل رقم العملية كي لا تتزاحم نسختان من البرنامج.</summary>
    public string PipeName { get; set; } = $"PriroNor.ZkBridge.{System.Diagnostics.Process.GetCurrentProcess().Id}";

    /// <summary>يُغلق الجسر نفسه بعد هذه الثواني بلا طلبات.</summary>
    public int IdleSeconds { get; set; } = 300;

    /// <summary>مهلة اتصال الأنبوب بعد تشغيل الجسر (الجسر ينتظر 30 ثانية).</summary>
    public int ConnectTimeoutSeconds { get; set; } = 20;

    /// <summary>مهلة الطلب الواحد؛ سحب ذاكرة جهاز ممتلئة يطول.</summary>
    public int RequestTimeoutSeconds { get; set; } = 600;
}
