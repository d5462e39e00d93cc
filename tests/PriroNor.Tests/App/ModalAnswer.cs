using System.Windows.Forms;

namespace PriroNor.Tests.App;

/// <summary>Answers each modal dialog the page opens with its accept button (a file dialog's Save), or OK, as the user would, while its work runs.</summary>
internal static class ModalAnswer
{
    public static async Task OkAsync(Func<Task> work)
    {
        using var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    form.BeginInvoke(new Action(() =>
                    {
                        if (form.AcceptButton is { } accept) accept.PerformClick();
                        else form.DialogResult = DialogResult.OK;
                    }));
                await Task.Delay(100);
            }
        });
        await work();
        stop.Cancel();
    }
}
