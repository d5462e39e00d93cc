using System.Windows.Forms;

namespace PriroNor.Tests.App;

/// <summary>Answers each modal dialog the page opens with its accept button (a file dialog's Save or Open, after typing
/// <paramref name="fileName"/> when given), a confirmation's «متابعة», or OK, as the user would, while its work runs.</summary>
internal static class ModalAnswer
{
    public static async Task OkAsync(Func<Task> work, string? fileName = null)
    {
        // Mono's file dialogs start in the desktop folder (or the last one used, often the desktop), as every Windows
        // machine has one; while it is missing they refuse the answer and ask again, forever.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        using var stop = new CancellationTokenSource();
        // This polls every 100 ms until the work finishes. Each answer runs on the dialog's own
        // thread through BeginInvoke.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    form.BeginInvoke(new Action(() =>
                    {
                        // The file name goes into the dialog's editable combo box before the
                        // dialog is accepted.
                        if (fileName is not null && PageDriver.All(form).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown) is { } name)
                            name.Text = fileName;
                        // The order of preference is the accept button, then «متابعة», and
                        // otherwise OK is set directly.
                        if (form.AcceptButton is { } accept) accept.PerformClick();
                        else if (PageDriver.All(form).OfType<PriroNor.Controls.SrButton>().FirstOrDefault(b => b.Text == "متابعة") is { } proceed) proceed.PerformClick();
                        else form.DialogResult = DialogResult.OK;
                    }));
                await Task.Delay(100);
            }
        });
        await work();
        stop.Cancel();
    }
}
