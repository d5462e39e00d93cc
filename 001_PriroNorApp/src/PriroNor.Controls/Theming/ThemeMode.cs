namespace PriroNor.Controls.Theming;

/// <summary>وضع المظهر؛ يُحفظ رقمه في تفضيلات الواجهة فلا تتغير قيمه.</summary>
public enum ThemeMode
{
    Dark,
    Light,
}
