using System.Globalization;
using System.Text;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Enums;

namespace PriroNor.Services.Noor;

/// <summary>قراءة ملف النتائج الذي يُصدّره برنامج «نظام التصحيح».</summary>
/// <remarks>
/// صيغة الملف: سطر لكل طالب، وأعمدته مفصولة بعلامة جدولة:
/// <c>«رقم الهوية» TAB «الحالة» TAB «درجات كل سؤال…» TAB «المجموع»</c>.
/// الحالة رمز واحد: ح حاضر، غ غائب، ض غش. خلوّ الخانة يعني لا حالة.
/// </remarks>
public sealed record NoorGradeEntry(
    string StudentId,
    decimal? Mark,
    MarkStatus Status,
    string? RawStatus)
{
    /// <summary>بلا حالة وعليه درجة موجبة.</summary>
    public bool HasMark => Status == MarkStatus.None && Mark > 0;
}

public sealed class GradeFileSummary
{
    public List<NoorGradeEntry> Entries { get; } = new();

    /// <summary>أسطر تجاوزتها القراءة بتنبيه.</summary>
    public List<string> Issues { get; } = new();

    /// <summary>هويّات ظهرت أكثر من مرّة.</summary>
    public List<string> Duplicates { get; } = new();

    /// <summary>طلاب عليهم درجة مكتوبة.</summary>
    public int WithMark => Entries.Count(e => e.HasMark);

    /// <summary>طلاب عليهم حالة (غياب أو غش).</summary>
    public int WithStatus => Entries.Count(e => e.Status != MarkStatus.None);
}

public static class NoorGradeFile
{
    /// <summary>ترشيح منتقي الملف: ملفّ النتائج الذي يصدّره تطبيق التصحيح.</summary>
    public const string FileFilter = "ملف نتائج التصحيح (*.asc;*.txt)|*.asc;*.txt|كل الملفات|*.*";

    /// <summary>قرأ ملف النتائج من مساره. يفشل الاستدعاء فقط إن تعذّر فتح الملف أو خلا من أي سطر صالح.</summary>
    public static Result<GradeFileSummary> Read(string path, bool readStatus = true)
    {
        if (!File.Exists(path))
            return Result<GradeFileSummary>.Failure("الملف غير موجود.", "FILE_NOT_FOUND");

        try
        {
            using var stream = new StreamReader(path, DetectEncoding(path));
            var summary = new GradeFileSummary();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var lineNo = 0;
            while (stream.ReadLine() is { } raw)
            {
                lineNo++;
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var entry = ParseLine(raw, readStatus, lineNo, summary);
                if (entry is null) continue;

                if (!seen.Add(entry.StudentId) && !summary.Duplicates.Contains(entry.StudentId))
                    summary.Duplicates.Add(entry.StudentId);
                summary.Entries.Add(entry);
            }

            if (summary.Entries.Count == 0)
            {
                return Result<GradeFileSummary>.Failure(
                    "لم يُقرأ أي سطر صالح من الملف. تأكّد أنه ملف نتائج التصحيح وأن أعمدته مفصولة بعلامة جدولة.",
                    "EMPTY_FILE");
            }
            return Result<GradeFileSummary>.Success(summary);
        }
        catch (Exception ex)
        {
            return Result<GradeFileSummary>.Failure("تعذّرت قراءة الملف: " + ex.Message, "READ_FAILED");
        }
    }

    private static NoorGradeEntry? ParseLine(string text, bool readStatus, int line, GradeFileSummary summary)
    {
        var cols = text.Split('\t');
        if (cols.Length < 2)
        {
            summary.Issues.Add($"السطر {line}: أقل من عمودين — تُخطّي.");
            return null;
        }

        var id = cols[0].Trim();
        if (id.Length == 0)
        {
            summary.Issues.Add($"السطر {line}: بلا رقم هوية — تُخطّي.");
            return null;
        }

        var rawStatus = cols[1].Trim();
        var status = readStatus ? ReadStatus(rawStatus) : MarkStatus.None;

        decimal? mark = null;
        for (var i = cols.Length - 1; i >= 1; i--)
        {
            var cell = cols[i].Trim();
            if (cell.Length == 0) continue;
            if (decimal.TryParse(cell, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) mark = v;
            break; // المجموع آخر عمود غير فارغ؛ ما قبله علامات أسئلة مفصّلة
        }

        return new NoorGradeEntry(id, mark, status, rawStatus.Length > 0 ? rawStatus : null);
    }

    private static MarkStatus ReadStatus(string raw)
    {
        if (raw.Length == 0) return MarkStatus.None;
        if (raw.Contains('غ', StringComparison.Ordinal)) return MarkStatus.Absent;
        if (raw.Contains('ح', StringComparison.Ordinal)) return MarkStatus.None; // حاضر = عليه درجة
        if (raw.Contains('ض', StringComparison.Ordinal)) return MarkStatus.Suspended;
        return MarkStatus.None;
    }

    /// <summary>يكشف ترميز الملف: BOM إن وُجد، وإلا عربي 1256.</summary>
    private static Encoding DetectEncoding(string path)
    {
        using var fs = File.OpenRead(path);
        var bom = new byte[4];
        var read = fs.Read(bom, 0, bom.Length);
        if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return new UTF8Encoding(true);
        if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return Encoding.Unicode;
        if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return Encoding.BigEndianUnicode;
        try
        {
            return Encoding.GetEncoding(1256);
        }
        catch (Exception)
        {
            return Encoding.UTF8;
        }
    }
}
