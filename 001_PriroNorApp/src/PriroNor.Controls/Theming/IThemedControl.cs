namespace PriroNor.Controls.Theming;

/// <summary>عنصر يعيد تلوين نفسه عند تبديل المظهر.</summary>
public interface IThemedControl
{
    void ApplyTheme(AppTheme theme);
}
