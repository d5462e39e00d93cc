/*
 * Renders a printable behavior-modification plan as a PDF body. Only the student's name, grade,
 * class and birth date and the violation's type and degree are prefilled; every other field,
 * prompt and table cell is left without a value. ComposeBody stacks the sections in one column in
 * a fixed order, using helpers inherited from OfficialFormDocument for titles, field rows, blank
 * lines and signatures. Prompt and ComposeObservationTable factor out the two shapes that repeat:
 * a bold question followed by writing space, and the day-by-day frequency grid.
 */
using QuestPDF.Fluent;
using PriroNor.Reports.Infrastructure;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// خطة/برنامج تعديل السلوك غير المرغوب فيه — نموذج (٠٤) من قواعد ولوائح سلوك الطالب.
/// </summary>
public sealed class BehaviorModificationPlanForm : OfficialFormDocument
{
    /// <summary>
    /// Either may be null. Every read goes through ?., so a missing student or violation just
    /// leaves its fields without values.
    /// </summary>
    private readonly FormStudent? _student;
    private readonly FormViolation? _violation;

    public BehaviorModificationPlanForm(
        ReportContext context, ReportOptions options, FormStudent? student, FormViolation? violation)
        : base(context, options, FormSecrecy.None)
    {
        _student = student;
        _violation = violation;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().Element(c => SectionTitle(c, "أولاً: البيانات الأولية"));
            FieldRow(column,
                ("اسم الطالب/الطالبة:", _student?.Name, 3),
                ("الصف:", _student?.Grade, 2),
                ("الفصل:", _student?.Classroom, 2));
            // The birth date goes through Bidi.GregorianDate only when present, because the
            // property pattern binds it to dob. Otherwise null is passed. The age, start and end
            // dates always get null.
            FieldRow(column,
                ("تاريخ الميلاد:", _student?.BirthDate is { } dob ? Bidi.GregorianDate(dob) : null, 1),
                ("العمر الزمني:", null, 1));
            FieldRow(column, ("تاريخ البداية:", null, 1), ("تاريخ النهاية:", null, 1));

            column.Item().Element(c => SectionTitle(c, "ثانياً: تحديد المشكلة السلوكية"));
            FieldRow(column,
                ("المشكلة السلوكية:", _violation?.TypeText, 3),
                ("درجتها:", _violation?.DegreeTitle, 2));
            column.Item().PaddingTop(8).Text("وصف المشكلة السلوكية:").FontSize(Options.BaseFontSize).SemiBold();
            BlankLines(column, 2, 18);
            column.Item().PaddingTop(8).Text("المظاهر السلوكية التي تبدو عند الطالب/الطالبة:")
                .FontSize(Options.BaseFontSize).SemiBold();
            BlankLines(column, 2, 18);

            column.Item().Element(c => SectionTitle(c, "ثالثاً: قياس شدّة أو تكرار السلوك"));
            // The same observation grid appears twice, here for the initial measurement and again
            // under the follow-up section, since both places call ComposeObservationTable.
            column.Item().PaddingTop(6).Element(ComposeObservationTable);

            column.Item().Element(c => SectionTitle(c, "رابعاً: تحليل المشكلة السلوكية"));
            Prompt(column, "المثيرات القبلية للسلوك: اذكر الأسباب التي تسبّب السلوك غير المرغوب فيه من خلال ملاحظتك للسلوك.");
            Prompt(column, "المثيرات البعدية: ماذا يحدث بعد السلوك غير المرغوب فيه؟");
            Prompt(column, "ما الذي يحقّقه الطالب/الطالبة من خلال السلوك غير المرغوب فيه؟");
            Prompt(column, "الإجراءات السابقة التي استُخدمت للحدّ من السلوك من قِبل المعلّم/المعلّمة.");

            column.Item().Element(c => SectionTitle(c, "خامساً: تصميم خطة تعديل السلوك"));
            column.Item().PaddingTop(6).Text("تعريف السلوك المرغوب في إكسابه للطالب/الطالبة إجرائياً:")
                .FontSize(Options.BaseFontSize).SemiBold();
            BlankLines(column, 2, 18);
            column.Item().PaddingTop(8).Text("الإجراءات المستخدمة للحدّ من السلوك غير المرغوب فيه والمساعدة على تحقيق السلوك المرغوب:")
                .FontSize(Options.BaseFontSize).SemiBold();
            // Each word in this ordinal list produces one numbered action field, so adding or
            // removing an entry changes how many action lines print.
            foreach (var ordinal in new[] { "الأول", "الثاني", "الثالث", "الرابع", "الخامس", "السادس" })
            {
                column.Item().PaddingTop(7).Element(c => Field(c, $"الإجراء {ordinal}:"));
            }

            column.Item().Element(c => SectionTitle(c, "متابعة السلوك"));
            column.Item().PaddingTop(6).Element(ComposeObservationTable);

            column.Item().Element(c => SectionTitle(c, "سادساً: تقييم فاعلية الخطة أو البرنامج"));
            column.Item().PaddingTop(7).Element(c => Field(c, "رأي وكيل/وكيلة المدرسة:"));
            column.Item().PaddingTop(7).Element(c => Field(c, "رأي معلّم/معلّمة الفصل:"));
            column.Item().PaddingTop(7).Element(c => Field(c, "رأي وليّ الأمر:"));

            // The empty relative item absorbs the leftover width, which pushes the fixed 260-point
            // signature box to the far end of the row.
            column.Item().PaddingTop(16).Row(row =>
            {
                row.RelativeItem();
                row.ConstantItem(260).Element(c =>
                    SignatureBox(c, "القائم بتعديل السلوك (معلّم/معلّمة — موجّه طلابي/موجّهة طلابية)"));
            });
        });
    }

    /// <summary>
    /// Shared shape for the four analysis questions: bold text at the base font size, then the same
    /// BlankLines(2, 18) space used after the other free-text headings.
    /// </summary>
    private void Prompt(ColumnDescriptor column, string text)
    {
        column.Item().PaddingTop(8).Text(text).FontSize(Options.BaseFontSize).SemiBold();
        BlankLines(column, 2, 18);
    }

    /// <summary>
    /// جدول قياس شدة/تكرار السلوك — ثلاثة أعمدة رئيسيّة (اليوم، التاريخ، فترة الملاحظة) وخمسة
    /// أعمدة فرعيّة (1–5) وعمود المجموع.
    /// </summary>
    private void ComposeObservationTable(IContainer container)
    {
        container.Table(table =>
        {
            // Nine columns in all: three 2-unit columns, five 1-unit frequency columns and a
            // 2-unit total, 13 relative units wide. The body loop below must match this count.
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(2); // اسم اليوم
                columns.RelativeColumn(2); // التاريخ
                columns.RelativeColumn(2); // فترة الملاحظة
                for (var i = 0; i < 5; i++) columns.RelativeColumn(1); // التكرارات
                columns.RelativeColumn(2); // المجموع
            });

            table.Header(header =>
            {
                // صف رأس مزدوج: الأعمدة الرئيسية + رأس «التكرار» فوق الأعمدة الفرعيّة.
                header.Cell().RowSpan(2).Element(FormHeaderCell).Text("اليوم").FontSize(Options.BaseFontSize - 1).SemiBold();
                header.Cell().RowSpan(2).Element(FormHeaderCell).Text("التاريخ").FontSize(Options.BaseFontSize - 1).SemiBold();
                header.Cell().RowSpan(2).Element(FormHeaderCell).Text("فترة الملاحظة").FontSize(Options.BaseFontSize - 1).SemiBold();
                header.Cell().ColumnSpan(5).Element(FormHeaderCell).Text("التكرار").FontSize(Options.BaseFontSize - 1).SemiBold();
                // This cell is declared before the numbered cells, so it takes the ninth column of
                // the first header row. Because of its row span, the second header row then has
                // only the five slots under «التكرار» free.
                header.Cell().RowSpan(2).Element(FormHeaderCell).Text("المجموع").FontSize(Options.BaseFontSize - 1).SemiBold();

                // These five cells fill, in order, the free second-row slots under the spanned
                // frequency heading, labelled 1 to 5 through Bidi.Number.
                for (var n = 1; n <= 5; n++)
                    header.Cell().Element(FormHeaderCell).Text(Bidi.Number(n)).FontSize(Options.BaseFontSize - 1).SemiBold();
            });

            // Three empty body rows of nine cells each, 27 cells in all, each with minHeight 22.
            // Cells fill row by row, so the inner count must equal the column count or the rows
            // shift.
            for (var row = 0; row < 3; row++)
                for (var cell = 0; cell < 9; cell++)
                    table.Cell().Element(c => FormCell(c, minHeight: 22)).Text(" ");
        });
    }
}
