/*
 * Renders each report family to PDF with ReportService.GenerateForPreview and extracts the text
 * with the external pdftotext tool. The tests then check titles, headers, page numbers and data in
 * that text. Pages splits the tool's output at form feeds, one chunk per page, and flattens each
 * chunk. Expected strings are passed through Flat as well, so both sides are compared in the same
 * form. The tests cover a daily attendance list long enough to span pages, every form in
 * BehaviorFormCatalog, OMR answer sheets, and how ReportService names its files and reports a
 * failed save.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using PriroNor.Domain.Enums;
using PriroNor.Reports;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Documents.Behavior;
using PriroNor.Reports.Documents.Omr;
using PriroNor.Reports.Infrastructure;
using QuestPDF.Infrastructure;
using Xunit;

namespace PriroNor.Tests.Reports;

/// <summary>Each report family rendered to PDF through ReportService and read back with pdftotext (poppler-utils).</summary>
public class ReportRenderingTests
{
    private const string School = "مدرسة النور الابتدائية";

    private static ReportContext Context(string title) =>
        new() { SchoolName = School, AcademicYear = "1447", Title = title, PrintedAt = new DateTime(2026, 5, 3, 9, 0, 0) };

    /// <summary>Spaces, bidi marks and Arabic diacritics out, so logical order is compared and not poppler's spacing.</summary>
    private static string Flat(string text) => Regex.Replace(text, @"[\s\u200E\u200F\u202A-\u202E\u2066-\u2069\u064B-\u0652]", "");

    /// <summary>The text of each page, flattened.</summary>
    private static string[] Pages(IDocument document)
    {
        // GenerateForPreview writes a temporary PDF and returns its path in Value. The finally
        // block deletes it whatever happens during extraction.
        var pdf = new ReportService().GenerateForPreview(document, "اختبار");
        Assert.True(pdf.IsSuccess, pdf.Error);
        try
        {
            // Passing "-" as the output file sends the text to standard output, which is read here
            // as UTF-8.
            var start = new ProcessStartInfo("pdftotext", $"-enc UTF-8 \"{pdf.Value}\" -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var process = Process.Start(start)!;
            // Reading to the end before WaitForExit stops a full output pipe from blocking the
            // child process.
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // pdftotext ends each page with a form feed, so the chunk after the last one is empty
            // and the length filter drops it.
            return text.Split('\f').Select(Flat).Where(page => page.Length > 0).ToArray();
        }
        finally
        {
            File.Delete(pdf.Value);
        }
    }

    [Fact]
    public void Daily_attendance_runs_over_pages_with_its_header_on_each()
    {
        var statuses = new[] { AttendanceStatus.Present, AttendanceStatus.Absent, AttendanceStatus.Late, AttendanceStatus.Excused };
        // There are 70 rows whose IDs end in 00 to 69, and the statuses cycle every four rows.
        // Only the Late rows (i % 4 == 2) pass 15 where the others pass 0.
        var rows = Enumerable.Range(0, 70).Select(i => new AttendanceReportRow("فهد ناصر العتيبي", $"10432100{i:00}", "5/أ",
            new DateTime(2026, 5, 3, 7, 5, 0), new DateTime(2026, 5, 3, 13, 30, 0), statuses[i % 4], i % 4 == 2 ? 15 : 0, null)).ToList();

        var pages = Pages(new AttendanceDailyReport(Context("كشف الحضور اليومي"), new ReportOptions(), new DateOnly(2026, 5, 3), rows));

        // Seventy rows must overflow a single page.
        Assert.True(pages.Length >= 2);
        for (var i = 0; i < pages.Length; i++)
        {
            Assert.Contains(Flat(School), pages[i]);
            Assert.Contains(Flat("كشف الحضور اليومي"), pages[i]);
            Assert.Contains("2026/05/03", pages[i]);
            // Each page must carry its own number and the total page count, for example page 2 of
            // 3.
            Assert.Contains(Flat($"صفحة {i + 1} من {pages.Length}"), pages[i]);
            // A page that holds data rows must repeat the ID column header.
            if (pages[i].Contains("10432100"))
                Assert.Contains(Flat("رقم الهوية"), pages[i]);
        }
        // The IDs gathered across all pages must count 70, in row order with no repeats, so no row
        // is lost or duplicated at a page break.
        var ids = Regex.Matches(string.Concat(pages), @"10432100\d\d").Cast<Match>().Select(m => m.Value).ToList();
        Assert.Equal(rows.Select(r => r.NationalId), ids.Distinct());
        Assert.Equal(70, ids.Count);
        // Row 0 is Present with a 07:05 time and row 1 is Absent, so both must appear on the first
        // page.
        Assert.Contains("07:05", pages[0]);
        Assert.Contains(Flat("غائب"), pages[0]);
    }

    [Fact]
    public void Every_behaviour_form_prints_its_title_student_and_violation()
    {
        var payload = new BehaviorFormPayload
        {
            Student = new FormStudent("فهد ناصر العتيبي", "1043210001", "الابتدائية", "الخامس", "5/أ", "ناصر العتيبي", "0551234567"),
            Violation = new FormViolation(new DateOnly(2026, 3, 15), "الدرجة الثانية", 2, "الهروب من الحصة", 2, 1, "تنبيه شفهي", ["تنبيه شفهي"]),
        };

        foreach (var form in BehaviorFormCatalog.All)
        {
            // The signature block is turned off. The payload's student and violation are used only
            // by forms that need them.
            var document = BehaviorFormCatalog.Create(form.Kind, Context(form.Title), new ReportOptions { IncludeSignature = false }, payload);
            var text = string.Concat(Pages(document));
            Assert.Contains(Flat(form.Title), text);
            if (form.NeedsStudent)
                Assert.Contains(Flat("فهد ناصر العتيبي"), text);
            if (form.NeedsViolation)
                Assert.Contains(Flat("الهروب من الحصة"), text);
            // Any secrecy level prints the word for confidential, and only HighlyConfidential also
            // prints the word for "highly".
            Assert.Equal(form.Secrecy != FormSecrecy.None, text.Contains("سري"));
            Assert.Equal(form.Secrecy == FormSecrecy.HighlyConfidential, text.Contains("للغاية"));
        }
    }

    [Fact]
    public void Answer_sheets_fit_one_page_per_student_with_their_bubbles()
    {
        var students = new[] { "فهد ناصر العتيبي", "سلطان فيصل الغامدي" }.Select((name, i) => new OmrSheetData
        {
            SchoolName = School, StudentName = name, NationalId = $"104321000{i}", SeatNumber = 101 + i, ExamDate = new DateOnly(2026, 5, 3),
        }).ToList();

        var pages = Pages(new OmrSheetDocument(OmrTemplateCatalog.Find("4-1"), students));

        // Template "4-1" must give exactly one page per student.
        Assert.Equal(2, pages.Length);
        // The bubble labels 0 to 20 use one digit each for 0 to 9 and two digits each for 10 to
        // 20, so each page holds 10 + 11 × 2 = 32 Arabic-Indic digits.
        for (var i = 0; i < 2; i++)
        {
            Assert.Contains(Flat(students[i].StudentName!), pages[i]);
            Assert.Contains(students[i].NationalId!, pages[i]);
            Assert.Contains(Flat("أسئلة الصواب والخطأ"), pages[i]);
            Assert.DoesNotContain("¡", pages[i]);
            // The practical strip: one bubble per mark 0..20, labelled in Arabic-Indic digits.
            Assert.Equal(32, pages[i].Count(c => c is >= '\u0660' and <= '\u0669'));
        }
    }

    [Fact]
    public void Quarter_point_score_bubbles_keep_both_decimals()
    {
        // Template 202 is reduced to one essay section of 1 mark rated in 0.25 steps. The English
        // sheet is used, so the labels checked below are plain ASCII decimals.
        var template = OmrTemplateCatalog.Find("202") with { Sections = [new OmrSection(OmrSectionKind.Essay, 1, Marks: 1, RatingStep: 0.25m)] };

        var page = Pages(new OmrSheetDocument(template, new OmrSheetData { SchoolName = School }, OmrSheetLanguage.English)).Single();

        Assert.Contains("0.25", page);
        Assert.Contains("0.75", page);
    }

    [Fact]
    public void Preview_file_is_named_from_the_title_and_a_failed_save_is_reported()
    {
        var service = new ReportService();
        var document = new RoomLabelsReport(Context("لصاقات القاعات"), new ReportOptions(), [new RoomLabelRow("قاعة 1", "لجنة 1", "المبنى أ", 1, 20, 20)]);

        // The title contains "/", and the check below expects it to become "-" in the file name.
        var preview = service.GenerateForPreview(document, "لصاقات القاعات — أ/ب");
        Assert.True(preview.IsSuccess, preview.Error);
        Assert.StartsWith("لصاقات القاعات — أ-ب", Path.GetFileName(preview.Value));
        // Every PDF file starts with the four bytes "%PDF".
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(preview.Value), 0, 4));
        File.Delete(preview.Value);

        // The parent folder is a fresh GUID that does not exist. The write must therefore return a
        // failure whose message starts with the checked prefix, rather than throw.
        var failed = service.GenerateToFile(document, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.pdf"));
        Assert.True(failed.IsFailure);
        Assert.StartsWith("تعذّر", failed.Error);
    }
}
