// Stands in for QuestPDF.Drawing.FontManager: a font registered here under a family name is found before installed ones.
using QuestPDF.Text;

namespace QuestPDF.Drawing;

public static class FontManager
{
    public static void RegisterFontWithCustomName(string fontName, Stream stream) => FontResolver.Register(fontName, stream);
}
