namespace PriroNor.Services.Import;

using ClosedXML.Excel;
using PriroNor.Domain.Abstractions;

/// <summary>One data row of the import file (already trimmed).</summary>
public sealed record TeacherImportRow(int SourceRow, string CivilId, string FullName, string? Specialty, string? SubjectName);

/// <summary>Result summary of an import run.</summary>
public sealed class TeacherImportSummary
{
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Assignments { get; set; }
    public List<string> Issues { get; } = new();
    public List<string> UnknownSubjects { get; } = new();
}

/// <summary>
/// Excel import/export for teachers. A template with two example rows
/// and an Instructions sheet is generated; the importer reads the columns by position,
/// treats missing cells as empty, and returns the parsed rows to the caller.
/// </summary>
public static class TeacherImport
{
    public const string FileFilter = "ملف Excel (*.xlsx)|*.xlsx";

    private static readonly string[] Headers = { "سجل المعلّم", "اسم المعلّم", "التخصّص", "مادة التدريس" };

    /// <summary>Writes the Arabic-headed template with two example rows and an Instructions sheet.</summary>
    public static Result<string> WriteTemplate(string path)
    {
        try
        {
            using var workbook = new XLWorkbook();

            var data = workbook.AddWorksheet("المعلّمون");
            data.RightToLeft = true;
            for (var c = 0; c < Headers.Length; c++)
            {
                var cell = data.Cell(1, c + 1);
                cell.Value = Headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E3F2EF");
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // Two instructive examples (the Instructions sheet tells the user to delete them).
            data.Cell(2, 1).Value = "1012345678"; data.Cell(2, 2).Value = "محمد سالم الحربي"; data.Cell(2, 3).Value = "رياضيات"; data.Cell(2, 4).Value = "رياضيات";
            data.Cell(3, 1).Value = "1087654321"; data.Cell(3, 2).Value = "أحمد بدر الزهراني"; data.Cell(3, 3).Value = "لغة إنجليزية"; data.Cell(3, 4).Value = "انجليزي";

            data.Column(1).Width = 18;
            data.Column(2).Width = 34;
            data.Column(3).Width = 22;
            data.Column(4).Width = 22;
            data.Column(1).Style.NumberFormat.Format = "@"; // civil id as text (keeps leading zeros)
            data.SheetView.FreezeRows(1);

            var help = workbook.AddWorksheet("تعليمات");
            help.RightToLeft = true;
            help.Column(1).Width = 90;
            help.Cell(1, 1).Value = "تعليمات تعبئة القالب";
            help.Cell(1, 1).Style.Font.Bold = true;
            help.Cell(3, 1).Value = "١) املأ البيانات في ورقة «المعلّمون» ولا تغيّر ترتيب الأعمدة.";
            help.Cell(4, 1).Value = "٢) احذف سطرَي المثال قبل الاستيراد.";
            help.Cell(5, 1).Value = "٣) «سجل المعلّم» أرقام فقط، وهو المعرّف الذي يُميّز المعلّم.";
            help.Cell(6, 1).Value = "٤) «مادة التدريس» يجب أن تطابق اسم مادة معرَّفة في شاشة المواد، وإلا استُورد المعلّم بلا إسناد وذُكرت المادة في تقرير الاستيراد.";
            help.Cell(7, 1).Value = "٥) إعادة الاستيراد تُحدّث الموجود ولا تُكرّره.";

            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            workbook.SaveAs(path);
            return Result<string>.Success(path);
        }
        catch (IOException ex)
        {
            return Result<string>.Failure("تعذّر حفظ القالب. تأكّد أن الملف غير مفتوح في Excel.\n" + ex.Message, "FILE_LOCKED");
        }
        catch (Exception ex)
        {
            return Result<string>.Failure("تعذّر إنشاء القالب: " + ex.Message, "TEMPLATE_FAILED");
        }
    }

    /// <summary>Reads the first worksheet; columns are taken by position, row 1 being the headers.</summary>
    public static Result<List<TeacherImportRow>> Read(string path)
    {
        if (!File.Exists(path)) return Result<List<TeacherImportRow>>.Failure("الملف غير موجود.", "FILE_NOT_FOUND");
        try
        {
            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheets.First();
            var last = sheet.LastRowUsed()?.RowNumber() ?? 1;

            var rows = new List<TeacherImportRow>();
            for (var r = 2; r <= last; r++) // row 1 = headers
            {
                var civil = Text(sheet, r, 1);
                var name = Text(sheet, r, 2);
                if (civil.Length == 0 && name.Length == 0) continue;

                rows.Add(new TeacherImportRow(r, civil, name, Null(Text(sheet, r, 3)), Null(Text(sheet, r, 4))));
            }

            if (rows.Count == 0) return Result<List<TeacherImportRow>>.Failure("لا يوجد سطر بيانات في الملف. استخدم «إنشاء قالب» ثم املأه.", "EMPTY_FILE");
            return Result<List<TeacherImportRow>>.Success(rows);
        }
        catch (Exception ex)
        {
            return Result<List<TeacherImportRow>>.Failure("تعذّرت قراءة الملف: " + ex.Message, "READ_FAILED");
        }
    }

    private static string Text(IXLWorksheet sheet, int row, int column) => sheet.Cell(row, column).GetString().Trim();

    private static string? Null(string value) => value.Length == 0 ? null : value;
}
