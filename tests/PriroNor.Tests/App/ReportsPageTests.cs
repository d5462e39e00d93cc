/*
 * Runs the reports page and the grid exporter against one seeded school, built by SchoolAsync: two
 * imported students, each with a committee room, a mark, attendance, a punch, a violation and an
 * award. The tests read the page's private combo boxes and status label through reflection. They
 * pick a category and a report, then call the private GenerateAsync in Preview mode through
 * PreviewAsync. PdfText takes the newest temp PDF whose name matches the title, extracts its text
 * with pdftotext and normalises it with Flat. Expected strings pass through the same Flat, so a
 * match does not depend on spacing, direction marks or diacritics in the PDF.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.App.Views;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Reports;
using PriroNor.Services.Behavior;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.App;

public sealed class ReportsPageTests
{
    /// <summary>
    /// Shared by Field and PreviewAsync to reach the pages' private instance members.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task Every_catalogue_report_is_previewed_as_a_pdf_with_its_title()
    {
        using var school = await SchoolAsync();
        // The page needs an AuthService, so the session file is kept inside this school's own
        // folder.
        var auth = new AuthService(new HttpClient(), new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new ReportsPage(school.Context, new ReportService(), auth);
        var category = Field<SrComboBox>(page, "_category");
        var report = Field<SrComboBox>(page, "_report");
        var status = Field<SrLabel>(page, "_status");

        var done = 0;
        // Setting the category index is expected to refill _report, so the inner loop walks only
        // that category's reports. done counts every report previewed across all categories.
        for (var c = 0; c < category.Items.Count; c++)
        {
            category.SelectedIndex = c;
            for (var r = 0; r < report.Items.Count; r++, done++)
            {
                report.SelectedIndex = r;
                var title = report.Items[r].ToString()!;
                // Awaiting the generation task directly means the status label already holds its
                // outcome when this returns.
                await PreviewAsync(page);
                Assert.True(status.Text.StartsWith("تم التوليد. التقرير معروض"), $"{title}: {status.Text}");

                // This relies on the newest PDF matching the title being the one just written by
                // this preview.
                var text = PdfText(title);
                // The answer sheets print the school and each student instead of the catalogue title.
                string[] expected = title switch
                {
                    "ورقة تظليل فارغة" => [ServiceDb.SchoolName],
                    "ورقة التظليل — لكل طالب" => [ServiceDb.SchoolName, "طالب 1100000001", "طالب 1100000002"],
                    "كشف أعضاء اللجان" => [title, "خالد المعلم"],
                    "كشف درجات السلوك" => [title, "طالب 1100000002", "79"], // 80 − 2 deducted + 1 awarded
                    "كشف توزيع اللجان والقاعات" or "لصاقات القاعات" => [title, "قاعة 101"],
                    _ => [title, "طالب 1100000002"],
                };
                // Each expected part is flattened the same way as the extracted text, so «طالب
                // 1100000002» still matches after its space is removed.
                foreach (var part in expected) Assert.True(text.Contains(Flat(part)), $"{title}: «{part}» missing");
            }
        }
        // Pins the catalogue size. Adding or removing a report changes this count.
        Assert.Equal(17, done);
    }

    [Fact]
    public async Task Two_device_users_linked_to_no_student_are_two_people_in_the_monthly_detail_and_absence_follow_up_reports()
    {
        using var school = await SchoolAsync();
        using (var db = school.Context())
        {
            // Device users 10 and 11 have summaries but no Student. SchoolAsync used device users
            // 1 and 2, so these two stay unlinked.
            var day = DateOnly.FromDateTime(DateTime.Today);
            foreach (var user in new[] { 10, 11 })
                db.AttendanceSummaries.Add(new AttendanceSummary { DeviceUserNumber = user, Date = day, Status = AttendanceStatus.Absent });
            await db.SaveChangesAsync();
        }
        var auth = new AuthService(new HttpClient(), new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new ReportsPage(school.Context, new ReportService(), auth);
        var category = Field<SrComboBox>(page, "_category");
        var report = Field<SrComboBox>(page, "_report");
        var status = Field<SrLabel>(page, "_status");

        foreach (var title in new[] { "ملخّص الحضور الشهري", "التقرير التفصيلي للحضور والانصراف", "كشف متابعة الغياب والتأخّر" })
        {
            // The lambda sets SelectedIndex as a side effect so that _report refills for each
            // candidate. First returns the first category that lists the title, and throws if none
            // does. That index is then assigned again so the page ends on it.
            category.SelectedIndex = Enumerable.Range(0, category.Items.Count).First(c =>
            {
                category.SelectedIndex = c;
                return report.Items.Cast<object>().Any(r => r.ToString() == title);
            });
            // Single also asserts that the title appears once in that category.
            report.SelectedItem = report.Items.Cast<object>().Single(r => r.ToString() == title);
            await PreviewAsync(page);
            Assert.True(status.Text.StartsWith("تم التوليد. التقرير معروض"), $"{title}: {status.Text}");
            // One row (monthly, follow-up) or one page (detail) for each of the two unlinked users, each named «غير معروف».
            Assert.Equal(2, Regex.Matches(PdfText(title), Flat("غير معروف")).Count);
        }
    }

    [Fact]
    public async Task The_students_and_attendance_grids_export_to_right_to_left_excel_sheets()
    {
        using var school = await SchoolAsync();
        // Each grid page is paired with the sheet name it is exported under and checked against.
        var pages = new (SrPage Page, string Sheet)[] { (new StudentsPage(school.Context), "الطلاب"), (new AttendancePage(school.Context), "الحضور") };
        foreach (var (page, name) in pages)
        {
            // Activation loads the grid. Without it the export would have no rows.
            await page.OnActivatedAsync();
            var grid = Field<SrDataGridView>(page, "_grid");
            var path = Path.Combine(school.Folder, name + ".xlsx");
            GridExporter.ToExcel(grid, path, name);

            using var book = new XLWorkbook(path);
            var sheet = book.Worksheet(name);
            Assert.True(sheet.RightToLeft);
            // Only visible columns count, in their on-screen DisplayIndex order, not their
            // collection order.
            var headers = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText);
            Assert.Equal(headers, sheet.Row(1).CellsUsed().Select(c => c.GetString()));
            // Subtracting the header row leaves one data row for each of the two imported
            // students.
            Assert.Equal(2, sheet.RowsUsed().Count() - 1);
            Assert.Contains("طالب 1100000002", sheet.CellsUsed().Select(c => c.GetString()));
        }
    }

    /// <summary>Two imported students, each with a committee room and member, a mark, a day's attendance and punch, a violation and an award.</summary>
    internal static async Task<ServiceDb> SchoolAsync()
    {
        var school = await ServiceDb.OpenAsync();
        // One class, "1", with two national IDs, so every report below has exactly two students.
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using var db = school.Context();
        // The violation types and positive actions that FirstAsync reads below come from this
        // seeder. On empty tables FirstAsync would throw.
        await new BehaviorSeeder(db).EnsureInitializedAsync();
        var committee = new ExamCommittee { Name = "لجنة 1", Venue = "المبنى أ", Capacity = 20, IsActive = true };
        // AssignedCount 2 matches the two students placed in this room. Seats start at 1001.
        var room = new ExamRoom { Committee = committee, Name = "قاعة 101", Capacity = 20, AssignedCount = 2, SeatStart = 1001 };
        db.CommitteeMembers.Add(new CommitteeMember { Committee = committee, FullName = "خالد المعلم", Role = "رئيس", NationalId = "1000000009" });
        var subject = new Subject { Code = 1, Name = "الرياضيات", MaxMark = 100, PassMark = 50, IsActive = true };
        var device = new BiometricDevice { Name = "البوابة", IpAddress = "127.0.0.1", Port = 4370, MachineNumber = 1 };
        var type = await db.ViolationTypes.FirstAsync();
        var award = await db.PositiveBehaviorActions.FirstAsync();
        var today = DateTime.Today;
        var day = DateOnly.FromDateTime(today);
        // Ordering by SortOrder fixes which student is i = 0 (late) and which is i = 1 (absent) in
        // every report.
        var students = await db.Students.OrderBy(s => s.SortOrder).ToListAsync();
        for (var i = 0; i < students.Count; i++)
        {
            var s = students[i];
            (s.SeatNumber, s.ExamCommittee, s.ExamRoom) = (1001 + i, committee, room);
            // 40 + 30·i gives 40 and 70, one below and one above the pass mark of 50.
            db.StudentMarks.Add(new StudentMark { Student = s, Subject = subject, Mark = 40 + 30 * i });
            db.AttendanceSummaries.Add(new AttendanceSummary
            {
                Student = s, Date = day, DeviceUserNumber = i + 1, Status = i == 0 ? AttendanceStatus.Late : AttendanceStatus.Absent,
                CheckIn = i == 0 ? today.AddHours(7.5) : null, LateMinutes = i == 0 ? 30 : 0,
            });
            db.AttendanceRecords.Add(new AttendanceRecord { Device = device, Student = s, DeviceUserNumber = i + 1, PunchTime = today.AddHours(7.5) });
            // Each student gets a 2-point deduction and a 1-point award, which feed the
            // behaviour-score expectation in the first test.
            db.StudentViolations.Add(new StudentViolation { Student = s, ViolationType = type, OccurredOn = day, ActionOrder = 1, Deduction = 2, CreatedAtUtc = DateTime.UtcNow });
            db.StudentPositiveRecords.Add(new StudentPositiveRecord { Student = s, Action = award, OccurredOn = day, Points = 1, CreatedAtUtc = DateTime.UtcNow });
        }
        // A single save persists the committee, room, members, subject and device too, because EF
        // Core adds new entities reachable from added ones.
        await db.SaveChangesAsync();
        return school;
    }

    /// <summary>The page's «معاينة» for the chosen report.</summary>
    private static Task PreviewAsync(ReportsPage page) => (Task)typeof(ReportsPage).GetMethod("GenerateAsync", Private)!
        .Invoke(page, [Enum.Parse(typeof(ReportsPage).GetNestedType("GenerateMode", BindingFlags.NonPublic)!, "Preview")])!;

    /// <summary>
    /// The null-forgiving operators turn a renamed field into an exception rather than a silent
    /// default.
    /// </summary>
    private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private)!.GetValue(owner)!;

    /// <summary>
    /// Removes whitespace, LRM/RLM, bidi embeddings and overrides (U+202A–202E), isolates
    /// (U+2066–2069) and Arabic harakat (U+064B–0652). For example, «غيرُ معروف» becomes
    /// «غيرمعروف».
    /// </summary>
    internal static string Flat(string text) => Regex.Replace(text, @"[\s\u200E\u200F\u202A-\u202E\u2066-\u2069\u064B-\u0652]", "");

    /// <summary>The text of the newest preview PDF the page wrote for this title, read with pdftotext.</summary>
    internal static string PdfText(string title)
    {
        // A slash is replaced by '-' because it cannot appear in a file name. Last throws if no
        // preview PDF exists for the title.
        var pdf = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "PriroNor")).GetFiles(title.Replace('/', '-') + "-*.pdf")
            .OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
        // "-" as the output path makes pdftotext write to standard output, decoded here as UTF-8.
        var start = new ProcessStartInfo("pdftotext", $"-enc UTF-8 \"{pdf}\" -")
        {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        using var process = Process.Start(start)!;
        // Reading stdout to the end before WaitForExit avoids a deadlock when the pipe buffer
        // fills.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return Flat(text);
    }
}
