/*
 * Runs the app's private static Program.Main by reflection, asking for the behaviour settings
 * page. A WinForms timer ticking inside Main's message loop plays the user. It fills and submits
 * the login form, waits until the main shell shows that page with grid rows, and then closes the
 * shell so Main returns. Any other visible form is recorded as a problem and closed, and after 90
 * seconds every form is closed. App data goes to a temp folder named through an environment
 * variable.
 */
using System.Reflection;
using System.Windows.Forms;
using PriroNor.App;
using PriroNor.App.Shell;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Stubs.SignIn;
using Xunit;

namespace PriroNor.Tests.App;

// WinForms under Mono: run with `xvfb-run -a dotnet test`.
public sealed class AppStartTests
{
    [Fact]
    public void Program_signs_in_opens_the_school_database_and_shows_the_requested_screen()
    {
        Environment.SetEnvironmentVariable("PRIRONOR_TEST_DATA", Path.Combine(Path.GetTempPath(), "prironor-app-" + Guid.NewGuid().ToString("N")));
        using var server = SignInServer.Start(); // on the port appsettings.json names
        var main = typeof(AppHost).Assembly.GetType("PriroNor.App.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

        var problems = new List<string>();
        var stagesShown = 0;
        var signedIn = false;
        var started = DateTime.UtcNow;
        // Its Tick runs on the thread pumping Main's message loop, so the handler can read and
        // click controls directly.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                if (form is StartupSplash) continue;
                var controls = All(form).ToList();
                // signedIn makes the credentials go in only once; later ticks while the login form
                // is still visible do nothing.
                if (form is LoginForm && !signedIn)
                {
                    var boxes = controls.OfType<SrTextBox>().ToList();
                    // The two text boxes are told apart only by the password mask.
                    boxes.Single(b => !b.UseSystemPasswordChar).Text = "100200";
                    boxes.Single(b => b.UseSystemPasswordChar).Text = "Noor@2026";
                    signedIn = true;
                    controls.OfType<SrButton>().Single(b => b.Text == "دخول").PerformClick();
                }
                else if (form is MainShell shell && controls.OfType<BehaviorSettingsPage>().SingleOrDefault() is { Visible: true } page)
                {
                    // Counts data rows, leaving out the grid's new-row placeholder; the shell
                    // closes only once rows have loaded, otherwise the next tick looks again.
                    stagesShown = All(page).OfType<SrDataGridView>().Single().Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);
                    if (stagesShown > 0) shell.Close();
                }
                else if (form is not (LoginForm or MainShell))
                {
                    // Keeps every non-empty control text of an unexpected form, such as an error
                    // dialog, so the assertion shows what it said.
                    problems.Add(string.Join(" | ", controls.Select(c => c.Text).Where(t => t.Length > 0)));
                    form.Close();
                }
            }
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(90))
            {
                problems.Add("timed out");
                // Closing every form ends Main's message loop, so Invoke returns and the test can
                // fail instead of hanging.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            }
        };
        timer.Start();

        try
        {
            // Blocks until Main's message loop ends; the timer does all the interaction meanwhile.
            main.Invoke(null, [new[] { "--page", "behaviorsettings" }]);
        }
        finally
        {
            timer.Stop();
            Directory.Delete(AppHost.DataDirectory, recursive: true);
        }

        Assert.Empty(problems);
        Assert.True(signedIn);
        Assert.Equal(2, stagesShown); // the behaviour catalogue seeded into the new encrypted database
    }

    /// <summary>
    /// Depth-first walk that yields each control before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
