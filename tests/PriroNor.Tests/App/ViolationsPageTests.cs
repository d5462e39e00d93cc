/*
 * Runs a violation end to end. A local SMS gateway on a free port is configured as the provider,
 * and the single student gets a guardian phone. The page opens the add form, where the history and
 * escalation preview are checked, and saves with the confirmation answered. The row is then
 * selected and the guardian notified. Private methods are called through Run from
 * CommitteesPageTests, and the gateway's Received list shows what was sent.
 */
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Behavior;
using PriroNor.Services.Messaging;
using PriroNor.Stubs.SmsGateway;
using PriroNor.Tests.Services;
using PriroNor.Tests.Services2;
using Xunit;
using static PriroNor.Tests.App.CommitteesPageTests;

namespace PriroNor.Tests.App;

public sealed class ViolationsPageTests
{
    [Fact]
    public async Task A_violation_recorded_after_its_escalation_preview_is_sent_to_the_guardian_and_marked_notified()
    {
        PageDriver.NoUiContext();
        using var http = new HttpClient();
        // The gateway stub takes a username, a password and a balance. The saved settings point
        // the SMS service at it.
        using var gateway = new SmsGatewayServer(SmsTests.FreePort(), "school", "secret", balance: 10);
        gateway.Start();
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using (var db = school.Context())
        {
            await new BehaviorSeeder(db).EnsureInitializedAsync();
            (await db.Students.SingleAsync()).GuardianPhone = "0501234567";
            await db.SaveChangesAsync();
            var sms = new SmsService(db, http);
            Assert.True((await sms.SaveSettingsAsync(SmsTests.Settings("generic.post.form", gateway))).IsSuccess);
            // The notification text is built from a seeded template, so templates must exist
            // before notifying.
            await sms.SeedTemplatesAsync();
        }
        var auth = new AuthService(http, new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new ViolationsPage(school.Context, db => new BehaviorService(db, new SystemDateTimeProvider()), db => new SmsService(db, http), auth);
        using var host = new Form { Width = 1400, Height = 900 };
        page.Dock = DockStyle.Fill; host.Controls.Add(page); host.Show();
        await page.OnActivatedAsync();

        await Run(page, "OpenAddAsync");
        // With no prior violations, the history shows the starting behaviour score of 80.
        Assert.Equal("لا مخالفات سابقة. درجة السلوك: 80", PageDriver.Field<SrLabel>(page, "_history").Text);
        Assert.StartsWith("أول ارتكاب لهذه المخالفة", PageDriver.Field<SrLabel>(page, "_preview").Text);
        await ModalAnswer.OkAsync(() => Run(page, "SaveAsync"));

        var grid = PageDriver.Field<SrDataGridView>(page, "_grid");
        Assert.Equal(1, grid.Rows.Count);
        // The notify action works on the selected grid row, so the row is selected first.
        grid.Rows[0].Selected = true;
        await ModalAnswer.OkAsync(() => Run(page, "NotifyGuardianAsync"));

        Assert.StartsWith("أُرسلت 1 رسالة", PageDriver.Field<SrLabel>(page, "_status").Text);
        var message = Assert.Single(gateway.Received);
        // The stored 0501234567 reaches the gateway as 966501234567: the leading 0 is replaced by
        // 966.
        Assert.Equal("966501234567", message.To);
        Assert.Contains("طالب 1100000001", message.Text);
        // Column 7 holds the notified state, which the page updates after sending.
        Assert.Equal("أُشعر", grid.Rows[0].Cells[7].Value);
    }
}
