namespace PriroNor.Controls.Modern;

/// <summary>هوية التطبيق المرئية.</summary>
public static class RJTheme
{
    /// <summary>شعار راصد نور، صورة جديدة في كل استدعاء يتلفها مستدعيها؛ null إن تعذّر تحميله.</summary>
    public static Image? LoadLogo()
    {
        using var stream = typeof(RJTheme).Assembly.GetManifestResourceStream("PriroNor.Controls.logo.png");
        if (stream is null) return null;
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}
