using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents.Omr;

/// <summary>An answer-band colour scheme.</summary>
public sealed record OmrPalette(string Code, string NameArabic, string NameEnglish, string Band, string Border, string NameFill)
{
    public string Name(OmrSheetLanguage language) => language == OmrSheetLanguage.English ? NameEnglish : NameArabic;

    public override string ToString() => NameArabic;
}

public static class OmrPalettes
{
    public static OmrPalette Default => Green;

    public static OmrPalette Find(string? code) =>
        All.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)) ?? Default;

    /// <summary>A palette from a custom colour: the colour itself for the border, and a lightened version of it
    /// for the band.</summary>
    public static OmrPalette FromColor(byte red, byte green, byte blue)
    {
        static byte Lighten(byte value) => (byte)(value + (255 - value) * 0.72);

        var band = $"#{Lighten(red):X2}{Lighten(green):X2}{Lighten(blue):X2}";
        var border = $"#{red:X2}{green:X2}{blue:X2}";
        return new OmrPalette("custom", "مخصّص", "Custom", band, border, "#DDDDDD");
    }

    /// <summary>The approved colour.</summary>
    public static readonly OmrPalette Green = new("green", "أخضر (المعتمد)", "Green (approved)", "#BBDFC0", "#008080", "#DDDDDD");

    public static readonly OmrPalette Blue = new("blue", "أزرق", "Blue", "#C6DBF0", "#1F5FA9", "#DDDDDD");
    public static readonly OmrPalette Amber = new("amber", "ذهبي", "Amber", "#F5E3BC", "#A9761F", "#E4E0D6");
    public static readonly OmrPalette Rose = new("rose", "وردي", "Rose", "#F2D3D8", "#A93B52", "#E6DDDE");

    /// <summary>For black-and-white printers: the bands go to grey.</summary>
    public static readonly OmrPalette Grey = new("grey", "رمادي (أبيض وأسود)", "Grey (monochrome)", "#DCDCDC", "#555555", "#EAEAEA");

    /// <summary>Plain frames with no tint.</summary>
    public static readonly OmrPalette Plain = new("plain", "بلا تظليل", "No shading", "#FFFFFF", "#000000", "#FFFFFF");

    public static readonly IReadOnlyList<OmrPalette> All = [Green, Blue, Amber, Rose, Grey, Plain];
}
