/*
 * Checks that on a 1366×768 shell the SMS provider fields, the template editor and the
 * answer-sheet teacher options can be scrolled fully into view. The templates grid must also show
 * at least one row. MainShell gets a factory from navigation key to page; AutoFitToScreen is off
 * so the fixed size holds. For each named private field, AssertReached scrolls the field's tab the
 * way its scrollbar would and measures whether the field lies wholly inside the tab's client area.
 */
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.App.Shell;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Controls.Theming;
using PriroNor.Reports;
using PriroNor.Services.Messaging;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.App;

public sealed class SmallScreenTests
{
    [Fact]
    public async Task On_a_1366x768_window_the_SMS_provider_fields_the_templates_list_and_the_answer_sheet_options_are_reached()
    {
        // This runs before any control is built, so the pages' awaits resume without a WinForms
        // context that nothing pumps here.
        PageDriver.NoUiContext();
        ThemeManager.RightToLeft = true;
        using var http = new HttpClient();
        using var school = await ServiceDb.OpenAsync();
        // Seeds the templates that the Until below expects as five grid rows.
        using (var db = school.Context()) await new SmsService(db, http).SeedTemplatesAsync();
        var auth = new AuthService(http, new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        // Only these two keys are navigated. Any other key yields null.
        using var shell = new MainShell(key => key switch
        {
            "smssettings" => new SmsSettingsPage(school.Context, db => new SmsService(db, http)),
            "omrprint" => new OmrPrintPage(school.Context, new ReportService(), auth),
            _ => null!,
        }) { AutoFitToScreen = false, Size = new Size(1366, 768) };
        // Showing the shell creates handles and lays pages out at 1366×768, so sizes and scroll
        // ranges are real.
        shell.Show();

        shell.Navigate("smssettings");
        var sms = PageDriver.All(shell).OfType<SmsSettingsPage>().Single();
        var templates = PageDriver.Field<SrDataGridView>(sms, "_templateGrid");
        await PageDriver.Until(() => templates.Rows.Count == 5, () => $"{templates.Rows.Count} templates");
        AssertReached(PageDriver.Field<Panel>(sms, "_providerTab"), "_username", "_password", "_testNumber");
        // Index 1 brings the templates tab forward so its panel is laid out before it is measured.
        PageDriver.Field<SrTabStrip>(sms, "_tabs").SelectedIndex = 1;
        AssertReached(PageDriver.Field<Panel>(sms, "_templatesTab"), "_templateGrid", "_templateBody", "_saveTemplate");
        Assert.True(templates.DisplayedRowCount(false) >= 1, $"the templates list shows {templates.DisplayedRowCount(false)} rows");

        shell.Navigate("omrprint");
        AssertReached(PageDriver.Field<Panel>(PageDriver.All(shell).OfType<OmrPrintPage>().Single(), "_optionsTab"), "_teacher", "_teacherKey");
    }

    /// <summary>Scrolls the tab to each field as its scrollbar would, and finds the field wholly in view.</summary>
    private static void AssertReached(Panel tab, params string[] fields)
    {
        // The page that owns the private fields is the tab's grandparent.
        var page = tab.Parent.Parent;
        foreach (var name in fields)
        {
            var field = PageDriver.Field<Control>(page, name);
            // Sums each Top from the field up to the tab. Because AutoScroll shifts children, the
            // sum changes with the scroll position.
            int Top() { var top = 0; for (var c = field; c != tab; c = c.Parent) top += c.Top; return top; }
            // Resetting to zero first makes Top() the unscrolled offset, which is the scroll
            // position a scrollbar would need.
            tab.AutoScrollPosition = Point.Empty;
            tab.AutoScrollPosition = new Point(0, Top());
            var top = Top();
            // Example: a 30-px field scrolled to 0 must end by the tab's client height, or it is
            // cut off.
            Assert.True(top >= 0 && top + field.Height <= tab.ClientSize.Height, $"{name} lies at {top}..{top + field.Height} of a {tab.ClientSize.Height}-px tab");
        }
    }
}
