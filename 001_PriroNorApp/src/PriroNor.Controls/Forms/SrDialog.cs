/*
 * Wraps MessageDialog for the common cases. Confirm shows a continue button and a cancel button
 * and reports whether continue was chosen; any other result, such as Cancel from Esc, gives false.
 * The four notices share Notify and differ only in icon and accent. Each call blocks until its
 * dialog closes.
 */
using PriroNor.Controls.Theming;

namespace PriroNor.Controls.Forms;

/// <summary>رسائل الواجهة وسؤال التأكيد. المالك قد يكون null.</summary>
public static class SrDialog
{
    /// <summary>يسأل المستخدم؛ true فقط إن اختار المتابعة صراحةً. <paramref name="danger"/> يلوّن زر المتابعة بالأحمر.</summary>
    public static bool Confirm(IWin32Window? owner, string title, string message, string details, bool danger = false) =>
        MessageDialog.Show(owner, new MessageDialog(owner, title, message, details,
            danger ? SrIcon.Warning : SrIcon.CheckDouble, danger ? AccentRole.Danger : AccentRole.Primary,
            (DialogResult.Yes, "متابعة", danger ? AccentRole.Danger : AccentRole.Primary),
            (DialogResult.Cancel, "إلغاء", null))) == DialogResult.Yes;

    /// <summary>
    /// details defaults to empty, which leaves the details box out of the dialog.
    /// </summary>
    public static void Success(IWin32Window? owner, string title, string message, string details = "") =>
        Notify(owner, title, message, details, SrIcon.Check, AccentRole.Success);

    public static void Warning(IWin32Window? owner, string title, string message, string details = "") =>
        Notify(owner, title, message, details, SrIcon.Warning, AccentRole.Warning);

    public static void Error(IWin32Window? owner, string title, string message, string details = "") =>
        Notify(owner, title, message, details, SrIcon.Close, AccentRole.Danger);

    public static void Info(IWin32Window? owner, string title, string message, string details = "") =>
        Notify(owner, title, message, details, SrIcon.MessageSquare, AccentRole.Info);

    /// <summary>
    /// The single OK button has the Primary role, so it becomes the Enter default. No choice is
    /// Cancel or No, so no button is set for Esc.
    /// </summary>
    private static void Notify(IWin32Window? owner, string title, string message, string details, SrIcon icon, AccentRole accent) =>
        MessageDialog.Show(owner, new MessageDialog(owner, title, message, details, icon, accent,
            (DialogResult.OK, "حسناً", AccentRole.Primary)));
}
