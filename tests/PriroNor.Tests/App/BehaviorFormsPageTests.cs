/*
 * Drives BehaviorFormsPage over a school database built by the SchoolAsync helper that this file
 * imports statically. It searches for one student and waits for their single violation to be
 * listed. It then generates each of the 17 forms and looks in the produced PDF text for the
 * student and the violation wherever the form needs them. Last, it saves the referral form through
 * the page's save dialog.
 */
using System.Net.Http;
using System.Windows.Forms;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Domain.Abstractions;
using PriroNor.Reports;
using PriroNor.Reports.Documents.Behavior;
using PriroNor.Services.Behavior;
using Xunit;
using static PriroNor.Tests.App.CommitteesPageTests;
using static PriroNor.Tests.App.ReportsPageTests;

namespace PriroNor.Tests.App;

public sealed class BehaviorFormsPageTests
{
    [Fact]
    public async Task Each_of_the_seventeen_forms_is_filled_from_the_chosen_student_and_violation()
    {
        PageDriver.NoUiContext();
        using var school = await SchoolAsync();
        // Uses a plain HttpClient and a session file in the school folder; no sign-in is
        // performed.
        var auth = new AuthService(new HttpClient(), new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new BehaviorFormsPage(school.Context, db => new BehaviorService(db, new SystemDateTimeProvider()), new ReportService(), auth);
        await page.OnActivatedAsync();
        PageDriver.Box(page, "ابحث عن الطالب بالاسم أو السجل").Text = "1100000002";
        var violations = PageDriver.Field<SrComboBox>(page, "_violationPicker");
        // Until polls the condition and uses the second delegate to describe the failure.
        await PageDriver.Until(() => violations.Items.Count == 1, () => $"{violations.Items.Count} violations listed");
        // The page's first violation row supplies the TypeText expected in each form.
        var violation = PageDriver.Field<List<ViolationRow>>(page, "_violations")[0];

        var forms = PageDriver.Field<ListBox>(page, "_formList");
        var extra = PageDriver.Field<SrTextBox>(page, "_extra");
        var status = PageDriver.Field<SrLabel>(page, "_status");
        Assert.Equal(17, forms.Items.Count);
        for (var i = 0; i < forms.Items.Count; i++)
        {
            forms.SelectedIndex = i;
            var info = (BehaviorFormInfo)forms.SelectedItem;
            // Forms that take an extra value get 3.
            if (extra.Enabled) extra.Text = "3";
            // false generates without saving; the last call passes true and ends in a save dialog.
            await Run(page, "GenerateAsync", false);
            Assert.True(status.Text.StartsWith("جاهز") || status.Text.StartsWith("تم التوليد"), $"{info.Title}: {status.Text}");

            var text = PdfText(info.Title);
            // The expected text goes through Flat before it is searched for in the PDF text.
            if (info.NeedsStudent) Assert.True(text.Contains(Flat("طالب 1100000002")), $"{info.Title}: the student is missing");
            if (info.NeedsViolation) Assert.True(text.Contains(Flat(violation.TypeText)), $"{info.Title}: the violation is missing");
        }

        // Saved under the name the page offers; the referral form's title holds a slash.
        forms.SelectedIndex = (int)BehaviorFormKind.CounsellorReferral - 1;
        // The referral form is selected by its enum value minus one, which relies on the list
        // holding forms in enum order starting at 1.
        Environment.CurrentDirectory = school.Folder;
        // ModalAnswer accepts the save dialog while generation runs.
        await ModalAnswer.OkAsync(() => Run(page, "GenerateAsync", true));
        Assert.StartsWith("حُفظ النموذج", status.Text);
    }
}
