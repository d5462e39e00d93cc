/*
 * Seeds the default behavior rules through the EF Core context: two stages, their violation
 * degrees with default deductions, sample violation texts, a numbered ladder of remedial actions
 * per degree, and positive practices with points. EnsureInitializedAsync runs the full restore
 * only when no stage exists at all. RestoreDefaultsAsync walks the static tables, looks each item
 * up by its natural key and adds only what is missing. All additions are written by one save, and
 * any exception comes back as a failed Result rather than being thrown.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Behavior;

/// <summary>
/// اللائحة الافتراضية من «قواعد السلوك والمواظبة» لوزارة التعليم: المراحل، ودرجات المخالفات
/// وحسمها، وأمثلة مخالفات كل درجة، وسلّم إجراءاتها بالترتيب، والممارسات الإيجابية.
/// كلها قابلة للتعديل من شاشة إعدادات السلوك.
/// </summary>
public sealed class BehaviorSeeder
{
    /// <summary>
    /// One degree's defaults: its number within the stage, title, default deduction, the violation
    /// texts under it, and its remedial actions in ladder order, where an action's details may be
    /// null.
    /// </summary>
    private sealed record DegreeSeed(
        int Number, string Title, decimal Deduction, string[] Types,
        (string Title, string? Details, decimal Deduction)[] Actions);

    /// <summary>
    /// Two stages, the first with five degrees and the second with four; an entry's index gives the
    /// stage its SortOrder when created, so the primary stage gets 2.
    /// </summary>
    private static readonly (string Stage, DegreeSeed[] Degrees)[] Stages =
    [
        ("المرحلتان المتوسطة والثانوية",
        [
            new(1, "الدرجة الأولى", 1m,
                ["التأخر عن الاصطفاف الصباحي أو عدم حضوره", "النوم داخل الفصل", "عدم التقيد بالزي المدرسي",
                 "الأكل أو الشرب أثناء الدرس دون استئذان"],
                [("تنبيه الطالب شفهياً", "تنبيه فردي بأسلوب تربوي وتدوين ملاحظة", 0m),
                 ("تنبيه كتابي وإشعار ولي الأمر", "إشعار ولي الأمر هاتفياً أو برسالة", 1m),
                 ("استدعاء ولي الأمر وأخذ تعهّد", "توقيع الطالب وولي أمره على تعهّد خطي", 1m),
                 ("الإحالة إلى الموجّه الطلابي", "دراسة حالة الطالب ووضع خطة علاجية", 1m)]),
            new(2, "الدرجة الثانية", 2m,
                ["الهروب من الحصة أو عدم حضورها", "إثارة الفوضى أو إعاقة سير الدرس",
                 "إحضار الهاتف المحمول أو استعماله دون إذن", "التلفّظ على الزملاء بألفاظ غير لائقة"],
                [("تنبيه كتابي وإشعار ولي الأمر", "إشعار ولي الأمر كتابياً", 2m),
                 ("استدعاء ولي الأمر وأخذ تعهّد", "توقيع الطالب وولي أمره على تعهّد خطي", 2m),
                 ("الإحالة إلى الموجّه الطلابي", "دراسة الحالة ونقل الطالب إلى فصل آخر عند الحاجة", 2m),
                 ("الإحالة إلى لجنة التوجيه الطلابي", "تقرّر اللجنة ما تراه من إجراء تربوي", 2m)]),
            new(3, "الدرجة الثالثة", 3m,
                ["الشجار أو الاعتداء الجسدي على أحد الطلاب", "الخروج من المدرسة دون إذن",
                 "إتلاف ممتلكات المدرسة أو الزملاء", "التدخين أو حيازة مواده داخل المدرسة"],
                [("استدعاء ولي الأمر وأخذ تعهّد", "مع إصلاح ما أتلفه الطالب أو تعويضه", 3m),
                 ("إنذار كتابي والإحالة إلى لجنة التوجيه", "يوقّع ولي الأمر على الإنذار", 3m),
                 ("النقل إلى فصل أو مدرسة أخرى", "بقرار لجنة التوجيه الطلابي", 3m)]),
            new(4, "الدرجة الرابعة", 10m,
                ["الإساءة اللفظية إلى المعلمين أو العاملين في المدرسة", "تصوير الطلاب أو المعلمين ونشر صورهم",
                 "سرقة ممتلكات المدرسة أو الزملاء", "التحرّش أو التنمّر المتكرّر"],
                [("استدعاء ولي الأمر وإنذار نهائي", "والإحالة إلى لجنة التوجيه لدراسة الحالة", 10m),
                 ("النقل إلى مدرسة أخرى", "بعد موافقة إدارة التعليم", 10m)]),
            new(5, "الدرجة الخامسة", 15m,
                ["الاعتداء الجسدي على المعلمين أو العاملين في المدرسة", "حيازة السلاح أو إحضاره إلى المدرسة",
                 "حيازة المخدرات أو المسكرات أو ترويجها", "الإساءة إلى الدين أو الرموز الوطنية"],
                [("الرفع إلى إدارة التعليم وإبلاغ الجهات المختصة", "مع استدعاء ولي الأمر فوراً", 15m),
                 ("النقل إلى مدرسة أخرى أو إلى التعليم عن بعد", "بقرار إدارة التعليم", 15m)]),
        ]),
        ("المرحلة الابتدائية",
        [
            new(1, "الدرجة الأولى — الابتدائية", 1m,
                ["التأخر عن الاصطفاف الصباحي", "عدم التقيد بالزي المدرسي", "الأكل أثناء الدرس دون استئذان"],
                [("تنبيه الطالب شفهياً", null, 0m),
                 ("إشعار ولي الأمر", null, 1m),
                 ("استدعاء ولي الأمر", null, 1m)]),
            new(2, "الدرجة الثانية — الابتدائية", 2m,
                ["إثارة الفوضى داخل الفصل", "إحضار الهاتف المحمول دون إذن", "التلفّظ على الزملاء بألفاظ غير لائقة"],
                [("إشعار ولي الأمر", null, 2m),
                 ("استدعاء ولي الأمر وأخذ تعهّد", null, 2m),
                 ("الإحالة إلى الموجّه الطلابي", null, 2m)]),
            new(3, "الدرجة الثالثة — الابتدائية", 3m,
                ["الشجار مع أحد الطلاب", "إتلاف ممتلكات المدرسة", "الخروج من المدرسة دون إذن"],
                [("استدعاء ولي الأمر وأخذ تعهّد", "مع إصلاح ما أتلفه الطالب", 3m),
                 ("الإحالة إلى لجنة التوجيه الطلابي", null, 3m)]),
            new(4, "الدرجة الرابعة — الابتدائية", 5m,
                ["الإساءة إلى المعلمين أو العاملين في المدرسة", "الاعتداء الجسدي على أحد الطلاب"],
                [("استدعاء ولي الأمر والإحالة إلى لجنة التوجيه", null, 5m),
                 ("النقل إلى مدرسة أخرى", "بعد موافقة إدارة التعليم", 5m)]),
        ]),
    ];

    /// <summary>
    /// Five positive practices and the points each adds; the text decides whether one is already
    /// stored, and the index gives its SortOrder.
    /// </summary>
    private static readonly (string Text, decimal Points)[] PositiveActions =
    [
        ("الانضباط والحضور المبكر طوال الفصل", 4m),
        ("المشاركة في الإذاعة المدرسية أو الأنشطة", 2m),
        ("المشاركة في عمل تطوعي أو مبادرة لخدمة المدرسة والمجتمع", 4m),
        ("مساعدة الزملاء ومساندتهم دراسياً", 2m),
        ("التميّز في مسابقة أو إنجاز على مستوى المدرسة أو أعلى", 6m),
    ];

    private readonly PriroNorDbContext _db;

    public BehaviorSeeder(PriroNorDbContext db) => _db = db;

    /// <summary>يزرع اللائحة الافتراضية إن خلت القاعدة منها، ولا يمسّ لائحة قائمة — يُستدعى بعد كل دخول.</summary>
    public async Task<Result> EnsureInitializedAsync(CancellationToken ct = default)
        => await _db.BehaviorStages.AnyAsync(ct) ? Result.Success() : await RestoreDefaultsAsync(ct);

    /// <summary>يعيد ما نقص من اللائحة الافتراضية، ويُبقي ما أضافه المستخدم أو عدّله.</summary>
    public async Task<Result> RestoreDefaultsAsync(CancellationToken ct = default)
    {
        // Entities are only added to the context inside this block and written by the single save
        // at its end, so an exception before that writes nothing from this pass.
        try
        {
            for (var s = 0; s < Stages.Length; s++)
            {
                var (stageName, degrees) = Stages[s];
                // A stage is matched by exact name, so one the user renamed is not recognised and
                // a new stage with the default name is added; an existing stage keeps its own
                // SortOrder.
                var stage = await _db.BehaviorStages.FirstOrDefaultAsync(x => x.Name == stageName, ct);
                // A stage added here has no stored key yet, so the key-based lookups below find
                // nothing for it and its whole subtree is added, linked through the Stage and
                // Degree navigation properties instead of ids.
                if (stage is null)
                    _db.BehaviorStages.Add(stage = new BehaviorStage { Name = stageName, SortOrder = s + 1 });

                foreach (var seed in degrees)
                {
                    // Only an in-person degree with the same number counts; remote degrees are
                    // never seeded or matched, and an existing degree keeps the title and
                    // deduction the user gave it.
                    var degree = await _db.ViolationDegrees.FirstOrDefaultAsync(
                        d => d.StageId == stage.Id && d.Number == seed.Number && !d.IsRemote, ct);
                    if (degree is null)
                        _db.ViolationDegrees.Add(degree = new ViolationDegree
                        {
                            Stage = stage, Number = seed.Number, Title = seed.Title, DefaultDeduction = seed.Deduction,
                        });

                    for (var t = 0; t < seed.Types.Length; t++)
                    {
                        var text = seed.Types[t];
                        // Violation texts are matched by exact text within the degree, so an
                        // edited text brings the default back beside it; SortOrder is the 1-based
                        // seed position, e.g. the third text gets 3.
                        if (!await _db.ViolationTypes.AnyAsync(x => x.DegreeId == degree.Id && x.Text == text, ct))
                            _db.ViolationTypes.Add(new ViolationType { Degree = degree, Text = text, SortOrder = t + 1 });
                    }

                    for (var a = 0; a < seed.Actions.Length; a++)
                    {
                        var order = a + 1;
                        // Remedial actions are matched by step number alone: if step 2 exists,
                        // whatever its title or deduction, the seed's second action is skipped, so
                        // user edits to a step survive.
                        if (await _db.RemedialActions.AnyAsync(x => x.DegreeId == degree.Id && x.Order == order, ct))
                            continue;
                        var (title, details, deduction) = seed.Actions[a];
                        _db.RemedialActions.Add(new RemedialAction
                        {
                            Degree = degree, Order = order, Title = title, Details = details, Deduction = deduction,
                        });
                    }
                }
            }

            for (var p = 0; p < PositiveActions.Length; p++)
            {
                var (text, points) = PositiveActions[p];
                // Positive practices are matched by text across the whole table, not per stage.
                if (!await _db.PositiveBehaviorActions.AnyAsync(x => x.Text == text, ct))
                    _db.PositiveBehaviorActions.Add(new PositiveBehaviorAction { Text = text, Points = points, SortOrder = p + 1 });
            }

            // EF Core assigns keys on this save and fills the foreign keys from the navigation
            // properties set above.
            await _db.SaveChangesAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is returned as a failure with code SEED_FAILED
            // and the exception message appended.
            return Result.Failure("تعذّر تجهيز لائحة السلوك: " + ex.Message, "SEED_FAILED");
        }
    }
}
