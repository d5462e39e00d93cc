/*
 * Test fixture that creates an encrypted school database in its own temporary folder through
 * DatabaseBootstrapper, and writes small student sheets in the Noor layout for the import tests.
 * An instance is obtained only through OpenAsync, which runs InitializeAsync with SchoolNumber
 * before any Context call. Each Context call returns a new context that the caller disposes.
 * ImportAsync runs NoorStudentImportService on a context of its own and returns both the result
 * and the service's LastSummary, which tests read even when the result is a failure. Dispose
 * removes the folder.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.Data;
using PriroNor.Data.Security;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Import;
using Xunit;

namespace PriroNor.Tests.Services;

/// <summary>قاعدة مدرسة مشفّرة كما يفتحها البرنامج، في مجلد مؤقت، وكشف نور صغير يكتبه الاختبار.</summary>
internal sealed class ServiceDb : IDisposable
{
    public const string SchoolNumber = "70001";
    public const string SchoolName = "متوسطة الفاروق";

    private readonly DatabaseBootstrapper _bootstrapper;
    /// <summary>
    /// The property initializer runs before the constructor body, so Folder is already set when the
    /// key provider and database path are built.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "prironor-svc-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The constructor is private, which forces callers through OpenAsync so the database is always
    /// initialized.
    /// </summary>
    private ServiceDb() => _bootstrapper = new DatabaseBootstrapper(
        new DatabaseKeyProvider("test-secret", Folder), Path.Combine(Folder, "PriroNor.db"),
        NullLogger<DatabaseBootstrapper>.Instance);

    public static async Task<ServiceDb> OpenAsync()
    {
        var db = new ServiceDb();
        var init = await db._bootstrapper.InitializeAsync(SchoolNumber);
        Assert.True(init.IsSuccess, init.Error);
        return db;
    }

    public PriroNorDbContext Context() => _bootstrapper.CreateContext();

    /// <summary>
    /// The licensed list is exactly the schools passed in, so an empty call licenses none.
    /// </summary>
    public static ImportOptions Licensed(params LicensedSchool[] schools) => new() { LicensedSchools = schools };

    /// <summary>
    /// This licenses the fixture's own school under SchoolNumber and SchoolName, the values used by
    /// the sheets and the database.
    /// </summary>
    public static ImportOptions LicensedHere() => Licensed(new LicensedSchool(SchoolNumber, SchoolName));

    /// <summary>يستورد كشفاً بسياق جديد كما تفعل شاشة الاستيراد.</summary>
    public async Task<(Result<ImportSummary> Result, ImportSummary? Summary)> ImportAsync(string path, ImportOptions options)
    {
        using var db = Context();
        var service = new NoorStudentImportService(db, new SystemDateTimeProvider(), NullLogger<NoorStudentImportService>.Instance);
        // The progress sink has no listener, and the default token never cancels.
        var result = await service.ImportAsync(path, options, new Progress<(int, int)>(), default);
        // LastSummary is read after the call, so rejected, renamed and ambiguous schools can be
        // checked on a failed result as well.
        return (result, service.LastSummary);
    }

    /// <summary>كشف «كشف بيانات الطلاب»: ورقة لكل فصل من الصف الأول المتوسط، بترويسة نور وصفَّي عناوينه.</summary>
    public string WriteNoorSheet(string schoolName, params (string Classroom, string[] NationalIds)[] classes)
    {
        var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xlsx");
        using var workbook = new XLWorkbook();
        foreach (var (classroom, ids) in classes)
        {
            var ws = workbook.AddWorksheet("فصل " + classroom);
            // Each header field puts its caption in column 20 and its value in column 18.
            void Label(int row, string label, string value) { ws.Cell(row, 20).Value = label; ws.Cell(row, 18).Value = value; }
            Label(5, "العام الدراسي", "1447");
            Label(6, "النظام الدراسي", "منتظم");
            Label(8, "الصف", "الأول المتوسط");
            Label(9, "القسم", "عام");
            Label(13, "الفصل", classroom);
            ws.Cell(11, 38).Value = "الإدارة العامة للتعليم بمنطقة الرياض";
            // The import compares this school-name cell with the licensed list.
            ws.Cell(16, 38).Value = schoolName;
            ws.Cell(22, 30).Value = "كشف بيانات الطلاب";

            // Empty group cells belong to the group on their left. The ID group spans type and
            // number, and the status group spans record and enrollment state.
            string[] group = ["م", "اسم الطالب", "الجنسية", "الهوية", "", "الحالة", ""];
            string[] sub = ["", "Student's Name", "Nationality", "نوعها", "رقمها", "سجل الطالب", "حالة القيد"];
            for (var c = 0; c < group.Length; c++)
            {
                ws.Cell(NoorSheetLayout.GroupHeaderRow, c + 1).Value = group[c];
                ws.Cell(NoorSheetLayout.SubHeaderRow, c + 1).Value = sub[c];
            }
            for (var i = 0; i < ids.Length; i++)
            {
                // Data starts at NoorSheetLayout.FirstDataRow. Column 1 holds a serial starting at
                // 1, and column 5 holds the national ID.
                var r = NoorSheetLayout.FirstDataRow + i;
                ws.Cell(r, 1).Value = i + 1;
                ws.Cell(r, 2).Value = "طالب " + ids[i];
                ws.Cell(r, 3).Value = "سعودي";
                ws.Cell(r, 4).Value = "هوية وطنية";
                ws.Cell(r, 5).Value = ids[i];
                ws.Cell(r, 6).Value = "مستمر في الدراسة";
                ws.Cell(r, 7).Value = "مقيد";
            }
        }
        workbook.SaveAs(path);
        return path;
    }

    public void Dispose()
    {
        // An IOException is swallowed, so a file that is still locked leaves the folder behind
        // instead of failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
