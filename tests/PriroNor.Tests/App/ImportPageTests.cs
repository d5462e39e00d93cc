/*
 * Runs ImportPage's private import with a session written in by reflection, so no sign-in happens.
 * A background loop answers each modal dialog and records its text. The first import is refused
 * because the session licenses no school. The school is then licensed for 30 days: a sheet with
 * two students imports, and a second sheet lacking one of them, with withdrawal checked, withdraws
 * that student. The test checks the status text, the dialog naming the missing ID, the remaining
 * active student and the stored academic year.
 */
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Contracts;
using PriroNor.ApiClient.Session;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Import;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class ImportPageTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task Unlicensed_sheet_is_refused_with_its_reason_and_a_licensed_one_offers_the_missing_for_withdrawal()
    {
        using var school = await ServiceDb.OpenAsync();
        var clock = new SystemDateTimeProvider();
        var auth = new AuthService(new HttpClient(), new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new ImportPage(school.Context,
            db => new NoorStudentImportService(db, clock, NullLogger<NoorStudentImportService>.Instance),
            db => new StudentLifecycleService(db, clock, NullLogger<StudentLifecycleService>.Instance), auth);
        var status = Field<SrLabel>(page, "_status");
        var dialogs = new List<string>();
        using var closer = new CancellationTokenSource();
        // Polls every 100 ms; BeginInvoke runs the answer on the form's own thread.
        _ = Task.Run(async () =>
        {
            while (!closer.IsCancellationRequested)
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    form.BeginInvoke(new Action(() =>
                    {
                        // A form that has closed before the queued action runs is skipped.
                        if (!form.Visible) return;
                        dialogs.Add(string.Join(" ", All(form).Select(c => c.Text)));
                        // Clicks the first button bearing either of the two accept labels.
                        All(form).OfType<SrButton>().First(b => b.Text is "حسناً" or "متابعة").PerformClick();
                    }));
                await Task.Delay(100);
            }
        });

        // The session names no licensed school (as the sign-in stand-in grants none): refused and explained.
        SetSession(auth);
        await Import(page, school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"])), withdraw: false);
        // Exactly one dialog so far: the refusal, naming the licensed schools.
        Assert.Contains("المدارس المرخّصة لحسابك", Assert.Single(dialogs));
        Assert.Contains(ServiceDb.SchoolName, dialogs[0]);

        // This test's own call sets the licensed school; the next sheet lacks 1100000002.
        SetSession(auth, new LicensedSchoolDto(ServiceDb.SchoolNumber, ServiceDb.SchoolName, DateTime.UtcNow.AddDays(30)));
        await Import(page, school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"])), withdraw: false);
        // The second sheet lacks 1100000002, and withdrawal is on.
        await Import(page, school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"])), withdraw: true);
        // Stops the dialog loop once both imports have finished.
        closer.Cancel();

        Assert.Equal("طُوي قيد 1 طالباً. سجلّاتهم محفوظة.", status.Text); // kept after the run ends
        Assert.Contains(dialogs, d => d.Contains("1 طالباً مسجّلاً لم يرد في هذا الملف") && d.Contains("1100000002"));
        using var check = school.Context();
        Assert.Equal(["1100000001"], await check.Students.Where(s => s.IsActive).Select(s => s.NationalId).ToListAsync());
        // The import also stores the School.AcademicYear setting.
        Assert.Equal("1447", (await check.Settings.SingleAsync(s => s.Key == "School.AcademicYear")).Value);
    }

    /// <summary>
    /// Writes Current through reflection in place of a sign-in; with no schools passed, the session
    /// licenses none.
    /// </summary>
    private static void SetSession(AuthService auth, params LicensedSchoolDto[] schools) =>
        typeof(AuthService).GetProperty(nameof(AuthService.Current))!.SetValue(auth,
            new UserSession { SchoolId = ServiceDb.SchoolNumber, SchoolName = ServiceDb.SchoolName, Schools = schools.ToList() });

    private static Task Import(ImportPage page, string path, bool withdraw)
    {
        Field<SrTextBox>(page, "_filePath").Text = path;
        Field<CheckBox>(page, "_withdrawMissing").Checked = withdraw;
        // RunImportAsync takes no arguments and reads the file path and the withdrawal box set
        // above.
        return (Task)typeof(ImportPage).GetMethod("RunImportAsync", Private)!.Invoke(page, [])!;
    }
}
