namespace PriroNor.Domain.Enums;

/// <summary>ما تحمله ورقة التظليل: الورقة كاملة، أو الترويسة وحدها، أو الترويسة مع صورة تصميم مرفوعة.</summary>
public enum OmrSheetMode
{
    Full,
    HeaderOnly,
    DesignImage,

    FullSheet = Full,
    ImportedDesign = DesignImage,
}
