/*
 * Stands in for MessageBox.Show with a themed MessageDialog. The icon picks a glyph and an accent,
 * and the buttons value picks a list of result and label pairs in which the first entry is marked
 * primary. When called off the UI thread, the method calls itself again through Invoke on an open
 * form, so the dialog is built on that form's thread.
 */
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;

namespace PriroNor.Controls.Modern;

/// <summary>صندوق رسالة بمظهر التطبيق؛ يعمل بلا نافذة مالكة ومن أي خيط.</summary>
public static class RJMessageBox
{
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // The first open form with a live handle is used only as the thread to marshal to; if
        // there is none, the call runs on the current thread. The dialog is shown with no owner
        // either way.
        var host = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
        if (host is { InvokeRequired: true })
            return (DialogResult)host.Invoke(new Func<DialogResult>(() => Show(text, caption, buttons, icon)));

        // Information, Question and None all fall to the message glyph with the Info accent. Any
        // button set not listed below, OK included, gets a single OK choice.
        var (glyph, accent) = icon switch
        {
            MessageBoxIcon.Error => (SrIcon.Close, AccentRole.Danger),
            MessageBoxIcon.Warning => (SrIcon.Warning, AccentRole.Warning),
            _ => (SrIcon.MessageSquare, AccentRole.Info),
        };
        (DialogResult, string, AccentRole?)[] choices = buttons switch
        {
            MessageBoxButtons.OKCancel => new[] { Primary(DialogResult.OK, "موافق"), Plain(DialogResult.Cancel, "إلغاء") },
            MessageBoxButtons.YesNo => new[] { Primary(DialogResult.Yes, "نعم"), Plain(DialogResult.No, "لا") },
            MessageBoxButtons.YesNoCancel => new[] { Primary(DialogResult.Yes, "نعم"), Plain(DialogResult.No, "لا"), Plain(DialogResult.Cancel, "إلغاء") },
            MessageBoxButtons.RetryCancel => new[] { Primary(DialogResult.Retry, "إعادة المحاولة"), Plain(DialogResult.Cancel, "إلغاء") },
            MessageBoxButtons.AbortRetryIgnore => new[] { Primary(DialogResult.Retry, "إعادة المحاولة"), Plain(DialogResult.Ignore, "تجاهل"), Plain(DialogResult.Abort, "إنهاء") },
            _ => new[] { Primary(DialogResult.OK, "موافق") },
        };
        return MessageDialog.Show(null, new MessageDialog(null, caption, text, string.Empty, glyph, accent, choices));
    }

    private static (DialogResult, string, AccentRole?) Primary(DialogResult result, string text) => (result, text, AccentRole.Primary);

    private static (DialogResult, string, AccentRole?) Plain(DialogResult result, string text) => (result, text, null);
}
