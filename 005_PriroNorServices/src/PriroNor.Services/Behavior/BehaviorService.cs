/*
 * Manages the school behaviour code: setup tables (stages, violation degrees, violation types,
 * remedial actions, positive practices), violation and positive records per student, bulk status
 * updates, queries, and the term score. Recording takes a fixed path: RecordViolationAsync checks
 * the student, then PreviewAsync picks the escalation step from how many times this student
 * already has this violation type, and the deduction is stored on the record. RecordBatchAsync
 * repeats that path for each student. All methods share one DbContext, so tracked changes from one
 * call are saved by the next SaveChangesAsync. A degree needs at least one remedial action before
 * any violation of its types can be recorded.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;

namespace PriroNor.Services.Behavior;

/// <summary>
/// خدمات لائحة السلوك والمواظبة المدرسيّة: الإعداد، وتسجيل المخالفات
/// والممارسات الإيجابية، والدرجة الفصلية.
///
/// الحسم هو ما يؤثّر على الدرجة — إبلاغ ولي الأمر والإحالة للمرشد
/// معلومات تظهر في الملف ولا تغيّر الدرجة.
/// </summary>
public sealed class BehaviorService
{
    /// <summary>
    /// Single context for every query here; RecordBatchAsync relies on this, because the entities
    /// it inserts stay tracked so it can stamp them afterwards.
    /// </summary>
    private readonly PriroNorDbContext _db;
    /// <summary>
    /// Gives the CreatedAtUtc stamps on new violation and positive records.
    /// </summary>
    private readonly IDateTimeProvider _clock;

    /// <summary>
    /// Both dependencies come from the caller and are used as given.
    /// </summary>
    public BehaviorService(PriroNorDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    //  الإعداد  ---------------------------------------

    public Task<List<BehaviorStage>> GetStagesAsync(CancellationToken ct = default)
        => _db.BehaviorStages.AsNoTracking().OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToListAsync(ct);

    /// <summary>
    /// Optional filters: a null or non-positive stageId and a null remote each leave that filter
    /// off, so calling with no arguments returns every degree.
    /// </summary>
    public Task<List<ViolationDegree>> GetDegreesAsync(
        int? stageId = null, bool? remote = null, CancellationToken ct = default)
    {
        var q = _db.ViolationDegrees.AsNoTracking().Include(d => d.Stage).AsQueryable();
        // The `is > 0` pattern is false for null, so 0, negatives and null all mean "any stage".
        if (stageId is > 0)
            q = q.Where(d => d.StageId == stageId);
        if (remote is not null)
            q = q.Where(d => d.IsRemote == remote);
        // Sorting uses the included Stage, so degrees come out grouped by stage order and then by
        // degree number inside each stage.
        return q.OrderBy(d => d.Stage.SortOrder).ThenBy(d => d.Number).ToListAsync(ct);
    }

    /// <summary>
    /// Returns an empty list for an unknown degree id rather than failing.
    /// </summary>
    public Task<List<ViolationType>> GetTypesAsync(int degreeId, CancellationToken ct = default)
        => _db.ViolationTypes.AsNoTracking()
            .Where(t => t.DegreeId == degreeId)
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Order here is the escalation ladder PreviewAsync walks, so callers see the steps in the same
    /// sequence they apply.
    /// </summary>
    public Task<List<RemedialAction>> GetActionsAsync(int degreeId, CancellationToken ct = default)
        => _db.RemedialActions.AsNoTracking()
            .Where(a => a.DegreeId == degreeId)
            .OrderBy(a => a.Order)
            .ToListAsync(ct);

    public Task<List<PositiveBehaviorAction>> GetPositiveActionsAsync(CancellationToken ct = default)
        => _db.PositiveBehaviorActions.AsNoTracking()
            .OrderBy(a => a.SortOrder).ThenBy(a => a.Id)
            .ToListAsync(ct);

    /// <summary>
    /// An id greater than 0 updates that stage, and any other id creates one. Returns the stage id,
    /// which for a new row is only set after SaveChangesAsync.
    /// </summary>
    public async Task<Result<int>> SaveStageAsync(int id, string name, int sortOrder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result<int>.Failure("اسم المرحلة مطلوب.", "NAME_REQUIRED");
        var trimmed = name.Trim();
        // The name check runs on the trimmed text and skips the row being edited. Renaming a stage
        // to its own name therefore passes, but taking another stage's name fails.
        if (await _db.BehaviorStages.AnyAsync(s => s.Name == trimmed && s.Id != id, ct))
            return Result<int>.Failure("توجد مرحلة بهذا الاسم.", "DUPLICATE");

        // Only a positive id triggers a lookup, so a NOT_FOUND result always means the caller
        // asked to edit a row that does not exist.
        var stage = id > 0 ? await _db.BehaviorStages.FirstOrDefaultAsync(s => s.Id == id, ct) : null;
        if (id > 0 && stage is null)
            return Result<int>.Failure("المرحلة غير موجودة.", "NOT_FOUND");

        stage ??= new BehaviorStage();
        // A new entity still has Id 0 and must be added to the context. An existing one is already
        // tracked, so setting its properties is enough for the save.
        if (stage.Id == 0)
            _db.BehaviorStages.Add(stage);
        stage.Name = trimmed;
        stage.SortOrder = sortOrder;
        await _db.SaveChangesAsync(ct);
        return Result<int>.Success(stage.Id);
    }

    /// <summary>
    /// A degree is unique by stage, number and remote flag together. Degree 1 can therefore exist
    /// twice in one stage, once for in-person and once for remote learning.
    /// </summary>
    public async Task<Result<int>> SaveDegreeAsync(
        int id, int stageId, int number, string title, bool isRemote,
        decimal deduction, CancellationToken ct = default)
    {
        if (number < 1)
            return Result<int>.Failure("رقم الدرجة يبدأ من 1.", "INVALID_NUMBER");
        if (string.IsNullOrWhiteSpace(title))
            return Result<int>.Failure("عنوان الدرجة مطلوب.", "TITLE_REQUIRED");
        // Zero is accepted. Only negatives are rejected.
        if (deduction < 0)
            return Result<int>.Failure("الحسم لا يكون بالسالب.", "INVALID_DEDUCTION");

        if (await _db.ViolationDegrees.AnyAsync(
                d => d.StageId == stageId && d.Number == number && d.IsRemote == isRemote && d.Id != id, ct))
            return Result<int>.Failure("توجد درجة بهذا الرقم لنفس المرحلة ونمط التعليم.", "DUPLICATE");

        var degree = id > 0
            ? await _db.ViolationDegrees.FirstOrDefaultAsync(d => d.Id == id, ct)
            : null;
        if (id > 0 && degree is null)
            return Result<int>.Failure("الدرجة غير موجودة.", "NOT_FOUND");

        degree ??= new ViolationDegree();
        if (degree.Id == 0)
            _db.ViolationDegrees.Add(degree);
        degree.StageId = stageId;
        degree.Number = number;
        degree.Title = title.Trim();
        degree.IsRemote = isRemote;
        // The value is stored as DefaultDeduction. PreviewAsync takes amounts from the violation
        // type and its remedial action, not from this field.
        degree.DefaultDeduction = deduction;
        await _db.SaveChangesAsync(ct);
        return Result<int>.Success(degree.Id);
    }

    /// <summary>
    /// There is no duplicate check on text. A null deduction is allowed and means the type has no
    /// amount of its own, so PreviewAsync falls back to the step's amount.
    /// </summary>
    public async Task<Result<int>> SaveTypeAsync(
        int id, int degreeId, string text, decimal? deduction, int sortOrder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Result<int>.Failure("نص المخالفة مطلوب.", "TEXT_REQUIRED");
        // `is < 0` is false for null, so only a given negative amount fails.
        if (deduction is < 0)
            return Result<int>.Failure("الحسم لا يكون بالسالب.", "INVALID_DEDUCTION");

        var type = id > 0
            ? await _db.ViolationTypes.FirstOrDefaultAsync(t => t.Id == id, ct)
            : null;
        if (id > 0 && type is null)
            return Result<int>.Failure("المخالفة غير موجودة.", "NOT_FOUND");

        type ??= new ViolationType();
        if (type.Id == 0)
            _db.ViolationTypes.Add(type);
        type.DegreeId = degreeId;
        type.Text = text.Trim();
        type.Deduction = deduction;
        type.SortOrder = sortOrder;
        await _db.SaveChangesAsync(ct);
        return Result<int>.Success(type.Id);
    }

    /// <summary>
    /// Order must start at 1 and be unique within a degree, because PreviewAsync maps the nth prior
    /// offence onto the nth action in Order sequence.
    /// </summary>
    public async Task<Result<int>> SaveActionAsync(
        int id, int degreeId, int order, string title, string details,
        decimal deduction, CancellationToken ct = default)
    {
        if (order < 1)
            return Result<int>.Failure("ترتيب الإجراء يبدأ من 1.", "INVALID_ORDER");
        if (string.IsNullOrWhiteSpace(title))
            return Result<int>.Failure("عنوان الإجراء مطلوب.", "TITLE_REQUIRED");
        if (deduction < 0)
            return Result<int>.Failure("الحسم لا يكون بالسالب.", "INVALID_DEDUCTION");

        // The duplicate check excludes the row being edited, so re-saving an action with its own
        // order passes.
        if (await _db.RemedialActions.AnyAsync(
                a => a.DegreeId == degreeId && a.Order == order && a.Id != id, ct))
            return Result<int>.Failure($"يوجد إجراء بالترتيب {order} في هذه الدرجة — التكرار يجعل التصعيد غامضاً.",
                "DUPLICATE_ORDER");

        var action = id > 0
            ? await _db.RemedialActions.FirstOrDefaultAsync(a => a.Id == id, ct)
            : null;
        if (id > 0 && action is null)
            return Result<int>.Failure("الإجراء غير موجود.", "NOT_FOUND");

        action ??= new RemedialAction();
        if (action.Id == 0)
            _db.RemedialActions.Add(action);
        action.DegreeId = degreeId;
        action.Order = order;
        action.Title = title.Trim();
        // Blank details are stored as null, not as an empty string.
        action.Details = string.IsNullOrWhiteSpace(details) ? null : details.Trim();
        action.Deduction = deduction;
        await _db.SaveChangesAsync(ct);
        return Result<int>.Success(action.Id);
    }

    /// <summary>
    /// Points must be above zero and no higher than BehaviorRules.MaxSingleAward.
    /// RecordPositiveAsync later copies this value onto each record.
    /// </summary>
    public async Task<Result<int>> SavePositiveActionAsync(
        int id, string text, decimal points, int sortOrder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Result<int>.Failure("نص الممارسة مطلوب.", "TEXT_REQUIRED");
        if (points <= 0)
            return Result<int>.Failure("الدرجة المضافة أكبر من صفر.", "INVALID_POINTS");

        // اللائحة تحدّ تقدير المدرسة بست درجات للممارسة الواحدة.
        if (points > BehaviorRules.MaxSingleAward)
            return Result<int>.Failure(
                $"اللائحة تحدّ تقدير المدرسة بـ{BehaviorRules.MaxSingleAward:0.##} درجات " +
                "للممارسة الواحدة.",
                "ABOVE_SINGLE_CAP");

        // Same create-or-update rule as the other Save methods: only a positive id is looked up.
        var action = id > 0
            ? await _db.PositiveBehaviorActions.FirstOrDefaultAsync(a => a.Id == id, ct)
            : null;
        if (id > 0 && action is null)
            return Result<int>.Failure("الممارسة غير موجودة.", "NOT_FOUND");

        action ??= new PositiveBehaviorAction();
        if (action.Id == 0)
            _db.PositiveBehaviorActions.Add(action);
        action.Text = text.Trim();
        action.Points = points;
        action.SortOrder = sortOrder;
        await _db.SaveChangesAsync(ct);
        return Result<int>.Success(action.Id);
    }

    /// <summary>
    /// The count covers records in every term. A type that has never been used is removed with a
    /// direct SQL delete, and success is returned even when no row had that id.
    /// </summary>
    public async Task<Result> DeleteTypeAsync(int id, CancellationToken ct = default)
    {
        // مخالفة مسجّلة لا تُحذف — تضيع بها سوابق الطلاب. أوقفها بدل ذلك.
        var used = await _db.StudentViolations.CountAsync(v => v.ViolationTypeId == id, ct);
        if (used > 0)
            return Result.Failure(
                $"لا يمكن حذف هذه المخالفة: مسجّلة على {used} طالباً. " +
                "أوقف تفعيلها بدل حذفها.", "IN_USE");
        // ExecuteDeleteAsync runs in the database immediately and bypasses the change tracker, so
        // no SaveChangesAsync is needed.
        await _db.ViolationTypes.Where(t => t.Id == id).ExecuteDeleteAsync(ct);
        return Result.Success();
    }

    //  تسجيل المخالفات  -------------------------------

    /// <summary>
    /// يحسب خطوة التصعيد المتوقعة لطالب × مخالفة — قبل التسجيل، ليعرضها الواجهة.
    /// التصعيد يتبع تسلسل الإجراءات داخل الدرجة بناءً على عدد مرات المخالفة
    /// السابقة عند الطالب. المخالفة التي لا إجراءات لدرجتها تُرفض.
    /// </summary>
    public async Task<Result<EscalationPreview>> PreviewAsync(
        int studentId, int violationTypeId, CancellationToken ct = default)
    {
        // The degree is included only for its title, which the NO_ACTIONS message shows.
        var type = await _db.ViolationTypes.AsNoTracking()
            .Include(t => t.Degree)
            .FirstOrDefaultAsync(t => t.Id == violationTypeId, ct);
        if (type is null)
            return Result<EscalationPreview>.Failure("نوع المخالفة غير موجود.", "TYPE_NOT_FOUND");

        // The count takes every prior record of this exact type for the student, across all terms.
        // Other types in the same degree do not raise the step.
        var previous = await _db.StudentViolations.AsNoTracking()
            .CountAsync(v => v.StudentId == studentId && v.ViolationTypeId == violationTypeId, ct);

        var actions = await _db.RemedialActions.AsNoTracking()
            .Where(a => a.DegreeId == type.DegreeId)
            .OrderBy(a => a.Order)
            .ToListAsync(ct);
        // With no actions there is no step to apply, so both previewing and recording stop here.
        if (actions.Count == 0)
            return Result<EscalationPreview>.Failure(
                $"لم تُعرَّف إجراءات لدرجة «{type.Degree.Title}». أضفها من الإعدادات أولاً.",
                "NO_ACTIONS");

        // بعد استنفاد السلّم يبقى على آخر خطوة — هذا هو معنى استنفاده، لا خطأ
        var order = Math.Min(previous + 1, actions.Count);
        // The result is the action at list position order−1 in Order sequence. Example: actions
        // with Order 1, 2, 3 and previous = 5 give order = min(6, 3) = 3, so the third action is
        // used and IsLastAction is true.
        var action = actions.First(a => a.Order == actions[order - 1].Order);

        // الخطوة تقرّر هل يُحسم؛ ومقدار المخالفة إن عُرِّف يغلب مقدار الخطوة
        var deduction = action.Deduction > 0 ? type.Deduction ?? action.Deduction : 0m;

        // ActionOrder is the 1-based position on the ladder. Previous is the prior count before
        // this offence.
        return Result<EscalationPreview>.Success(
            new EscalationPreview(order, previous, action, deduction, IsLastAction: order >= actions.Count));
    }

    /// <summary>
    /// يسجّل مخالفة على طالب بحساب خطوة التصعيد من دفتر الطالب وقت الحدث.
    ///
    /// الحسم يُلتقط هنا ولا يُحسب لاحقاً، فلا يُعيد تعديل الإعدادات تفسير
    /// الماضي. overrideDeduction يتيح تعديل الحسم مع بقاء السجل شاهداً.
    /// </summary>
    public async Task<Result<long>> RecordViolationAsync(
        int studentId, int violationTypeId, DateOnly occurredOn, int term,
        string? notes, string recordedBy, bool guardianNotified,
        decimal? overrideDeduction = null, CancellationToken ct = default)
    {
        // طالب مطويّ القيد لا يُسجَّل عليه جديد — وإلا تراكمت درجات على
        // طالب انتهت علاقته بالمدرسة. قيّده أولاً إن كان على رأس الدراسة.
        var student = await _db.Students.AsNoTracking().FirstOrDefaultAsync(s => s.Id == studentId, ct);
        if (student is null)
            return Result<long>.Failure("الطالب غير موجود.", "STUDENT_NOT_FOUND");
        if (!student.IsActive)
            return Result<long>.Failure("الطالب مطويّ القيد — أعد قيده أولاً إن كان على رأس الدراسة.", "STUDENT_WITHDRAWN");

        // The preview runs against the records as they are now, so the stored step reflects the
        // offences recorded before this one. Deleting a record lowers the count for the next
        // preview.
        var preview = await PreviewAsync(studentId, violationTypeId, ct);
        if (preview.IsFailure)
            return Result<long>.Failure(preview.Error!, preview.ErrorCode);

        // An override of 0 is valid and records the violation with no deduction. Only a negative
        // override is rejected.
        var deduction = overrideDeduction ?? preview.Value!.Deduction;
        if (deduction < 0)
            return Result<long>.Failure("الحسم لا يكون بالسالب.", "INVALID_DEDUCTION");

        // The step number, action id and deduction are all copied onto the record, so later edits
        // to the setup tables do not change this record.
        var violation = new StudentViolation
        {
            StudentId = studentId,
            ViolationTypeId = violationTypeId,
            OccurredOn = occurredOn,
            Term = term,
            ActionOrder = preview.Value!.ActionOrder,
            RemedialActionId = preview.Value.Action?.Id,
            Deduction = deduction,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            RecordedBy = recordedBy,
            GuardianNotified = guardianNotified,
            CreatedAtUtc = _clock.UtcNow,
        };
        // Saving here assigns violation.Id. The entity stays tracked afterwards, which
        // RecordBatchAsync uses.
        _db.StudentViolations.Add(violation);
        await _db.SaveChangesAsync(ct);
        return Result<long>.Success(violation.Id);
    }

    /// <summary>
    /// The student is not checked for existence or active status. Points come from the practice
    /// itself, not from the caller.
    /// </summary>
    public async Task<Result<long>> RecordPositiveAsync(
        int studentId, int actionId, DateOnly occurredOn, int term,
        string? notes, CancellationToken ct = default)
    {
        var action = await _db.PositiveBehaviorActions.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == actionId, ct);
        if (action is null)
            return Result<long>.Failure("الممارسة غير موجودة.", "ACTION_NOT_FOUND");

        var record = new StudentPositiveRecord
        {
            StudentId = studentId,
            ActionId = actionId,
            OccurredOn = occurredOn,
            Term = term,
            Points = action.Points,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAtUtc = _clock.UtcNow,
        };
        _db.StudentPositiveRecords.Add(record);
        await _db.SaveChangesAsync(ct);
        return Result<long>.Success(record.Id);
    }

    /// <summary>
    /// A direct SQL delete; zero affected rows becomes NOT_FOUND. Removing a record also lowers the
    /// prior count used for that student's next escalation.
    /// </summary>
    public async Task<Result> DeleteViolationAsync(long id, CancellationToken ct = default)
    {
        var removed = await _db.StudentViolations.Where(v => v.Id == id).ExecuteDeleteAsync(ct);
        return removed == 0
            ? Result.Failure("المخالفة غير موجودة.", "NOT_FOUND")
            : Result.Success();
    }

    //  التسجيل الجماعي  -----------------------------

    /// <summary>
    /// يسجّل المخالفة ذاتها على عدة طلاب دفعة واحدة ويربط سجلاتها بمعرّف
    /// دفعة مشترك. كل صفّ يُسجَّل مستقلاً فيُحسب تصعيده من دفتر كل طالب.
    /// </summary>
    public async Task<Result<BatchOutcome>> RecordBatchAsync(
        IReadOnlyCollection<int> studentIds, int violationTypeId,
        DateOnly occurredOn, int term, string? notes, string recordedBy,
        bool guardianNotified, CancellationToken ct = default)
    {
        // An empty selection fails at once. Otherwise the batch can partly succeed, and the
        // outcome lists which students were recorded and which were rejected with a reason.
        if (studentIds.Count == 0)
            return Result<BatchOutcome>.Failure("اختر طالباً واحداً على الأقل.", "NO_STUDENTS");

        var batch = Guid.NewGuid();
        var outcome = new BatchOutcome(batch);

        // Distinct stops one student from getting two records, which would also push their second
        // record one step further up the ladder.
        foreach (var studentId in studentIds.Distinct())
        {
            // Each call saves on its own, so every student's escalation is counted from their
            // records at that moment.
            var r = await RecordViolationAsync(
                studentId, violationTypeId, occurredOn, term, notes,
                recordedBy, guardianNotified, ct: ct);

            if (r.IsSuccess)
            {
                // يُوسم السجل بمعرّف الدفعة بعد إدراجه.
                var violation = await _db.StudentViolations.FirstAsync(v => v.Id == r.Value, ct);
                violation.BatchId = batch;
                outcome.Recorded.Add(studentId);
            }
            else
            {
                // A rejected student does not stop the loop. The error text is kept for the
                // outcome and for the ALL_REJECTED message.
                outcome.Rejected.Add((studentId, r.Error!));
            }
        }

        // This save persists the BatchId of the last recorded student. Earlier BatchIds were
        // already saved by the next loop call's SaveChangesAsync.
        await _db.SaveChangesAsync(ct);
        // Failure only when nobody was recorded. The distinct reasons are joined so repeated
        // causes appear once.
        return outcome.Recorded.Count == 0
            ? Result<BatchOutcome>.Failure(
                "لم تُسجَّل أي مخالفة. " + string.Join("، ", outcome.Rejected.Select(r => r.Reason).Distinct()),
                "ALL_REJECTED")
            : Result<BatchOutcome>.Success(outcome);
    }

    /// <summary>
    /// يؤشّر الإجراء كمنفَّذ على عدة سجلات.
    /// </summary>
    public async Task<Result<int>> MarkExecutedAsync(
        IReadOnlyCollection<long> violationIds, DateOnly on,
        CancellationToken ct = default)
    {
        // Runs as one SQL UPDATE without loading entities. Ids that do not exist are ignored, and
        // the count shows how many rows actually changed. An empty collection changes nothing and
        // returns 0.
        var n = await _db.StudentViolations
            .Where(v => violationIds.Contains(v.Id))
            .ExecuteUpdateAsync(s => s
                .SetProperty(v => v.ActionExecuted, true)
                .SetProperty(v => v.ActionExecutedOn, on), ct);
        return Result<int>.Success(n);
    }

    /// <summary>يحيل السجلات للمرشد.</summary>
    public async Task<Result<int>> ReferToCounsellorAsync(
        IReadOnlyCollection<long> violationIds, DateOnly on,
        CancellationToken ct = default)
    {
        // The same bulk-update pattern as MarkExecutedAsync: the flag and its date are written
        // together.
        var n = await _db.StudentViolations
            .Where(v => violationIds.Contains(v.Id))
            .ExecuteUpdateAsync(s => s
                .SetProperty(v => v.ReferredToCounsellor, true)
                .SetProperty(v => v.ReferredToCounsellorOn, on), ct);
        return Result<int>.Success(n);
    }

    public async Task<Result<int>> MarkGuardianNotifiedAsync(
        IReadOnlyCollection<long> violationIds, CancellationToken ct = default)
    {
        // Only the flag is set; no date is stored for the notification.
        var n = await _db.StudentViolations
            .Where(v => violationIds.Contains(v.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(v => v.GuardianNotified, true), ct);
        return Result<int>.Success(n);
    }

    /// <summary>يعلّق مرفقاً على السجل. المسار حرّ لأن الواجهة هي من يرفع الملف.</summary>
    public async Task<Result> AttachAsync(
        long violationId, string path, CancellationToken ct = default)
    {
        // The path is stored exactly as given, and an existing path is overwritten. Zero affected
        // rows means the record id does not exist.
        var n = await _db.StudentViolations
            .Where(v => v.Id == violationId)
            .ExecuteUpdateAsync(s => s.SetProperty(v => v.AttachmentPath, path), ct);
        return n == 0
            ? Result.Failure("سجل المخالفة غير موجود.", "NOT_FOUND")
            : Result.Success();
    }

    //  الاستعلامات  -----------------------------------

    public Task<List<ViolationRow>> GetPendingActionsAsync(CancellationToken ct = default)
        => LoadViolationsAsync(v => !v.ActionExecuted && v.Student.IsActive, ct);

    /// <summary>
    /// طلاب نشطون بلغ عدد أيام غيابهم في الفترة الحدّ المطلوب، الأكثر غياباً أولاً.
    /// </summary>
    public async Task<List<AbsenceAlert>> GetAbsenceAlertsAsync(
        DateOnly from, DateOnly to, int minimumDays, CancellationToken ct = default)
    {
        // الغياب يكشفه سجل الحضور — لا سجل المخالفات.
        var rows = await _db.AttendanceSummaries
            .AsNoTracking()
            .Where(a => a.Date >= from && a.Date <= to
                        && a.Student != null && a.Student.IsActive
                        && a.Status == AttendanceStatus.Absent)
            .Select(a => new
            {
                a.StudentId,
                Name = a.Student!.FullName,
                NationalId = a.Student!.NationalId,
                Classroom = a.Student!.Classroom != null ? a.Student.Classroom.Name : null,
                Phone = a.Student!.GuardianPhone,
                a.Date,
            })
            .ToListAsync(ct);

        // Each summary row counts as one day. Student details come from the first row of each
        // group, and the latest absence comes from Max. A minimumDays of 0 or 1 matches any
        // student with at least one absence.
        return rows
            .GroupBy(r => r.StudentId)
            .Where(g => g.Count() >= minimumDays)
            .Select(g => new AbsenceAlert(
                g.Key!.Value, g.First().Name, g.First().NationalId, g.First().Classroom,
                g.First().Phone, g.Count(), g.Max(x => x.Date)))
            .OrderByDescending(a => a.AbsentDays)
            .ToList();
    }

    /// <summary>
    /// Returns every term, newest first, through the shared projection.
    /// </summary>
    public Task<List<ViolationRow>> GetStudentViolationsAsync(
        int studentId, CancellationToken ct = default)
        => LoadViolationsAsync(v => v.StudentId == studentId, ct);

    /// <summary>
    /// The date bounds are applied in SQL and either one can be left open. The text filter runs in
    /// memory after loading.
    /// </summary>
    public async Task<List<ViolationRow>> SearchAsync(
        string? term, DateOnly? from, DateOnly? to, CancellationToken ct = default)
    {
        IQueryable<StudentViolation> q = _db.StudentViolations.AsNoTracking();
        if (from is not null) q = q.Where(v => v.OccurredOn >= from);
        if (to is not null) q = q.Where(v => v.OccurredOn <= to);
        var rows = await LoadViolationsAsync(q, ct);
        if (string.IsNullOrWhiteSpace(term))
            return rows;
        // Names match without regard to case. National ids must match exactly, as a substring.
        var needle = term.Trim();
        return rows.Where(r =>
                r.StudentName.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || r.NationalId.Contains(needle, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// الدرجة الفصلية: 80 ناقص مجموع الحسم، والإضافات من الممارسات حتى 20.
    /// </summary>
    public async Task<BehaviorScore> GetScoreAsync(int studentId, int term, CancellationToken ct = default)
    {
        // Only the amounts for this term are loaded; the count of the list is the number of
        // violations.
        var violations = await _db.StudentViolations.AsNoTracking()
            .Where(v => v.StudentId == studentId && v.Term == term)
            .Select(v => v.Deduction)
            .ToListAsync(ct);

        // The nullable cast lets a student with no positive records sum to null, which becomes 0.
        var added = await _db.StudentPositiveRecords.AsNoTracking()
            .Where(r => r.StudentId == studentId && r.Term == term)
            .SumAsync(r => (decimal?)r.Points, ct) ?? 0m;

        var deductions = violations.Sum();
        // The base part is BehaviorRules.PositiveAllowance minus all deductions, floored at 0, so
        // heavy deductions never go negative. The added part is capped at DistinguishedCap. Raw
        // deductions and the violation count are returned alongside.
        return new BehaviorScore(
            Math.Max(0m, BehaviorRules.PositiveAllowance - deductions),
            Math.Min(BehaviorRules.DistinguishedCap, added),
            deductions,
            violations.Count);
    }

    //  داخلي  -----------------------------------------

    private Task<List<ViolationRow>> LoadViolationsAsync(
        System.Linq.Expressions.Expression<Func<StudentViolation, bool>> filter,
        CancellationToken ct)
        => LoadViolationsAsync(_db.StudentViolations.AsNoTracking().Where(filter), ct);

    /// <summary>
    /// Both overloads end here, so every listing has the same columns and the same order: newest
    /// OccurredOn first, and for equal dates the higher Id first.
    /// </summary>
    private async Task<List<ViolationRow>> LoadViolationsAsync(
        IQueryable<StudentViolation> query, CancellationToken ct)
    {
        // الإسقاط إلى مكونات بسيطة أولاً، ثم الترتيب وبناء الصفوف في الذاكرة.
        var flat = await query.Select(v => new
        {
            v.Id,
            v.StudentId,
            StudentName = v.Student.FullName,
            NationalId = v.Student.NationalId,
            v.OccurredOn,
            DegreeTitle = v.ViolationType.Degree.Title,
            DegreeNumber = v.ViolationType.Degree.Number,
            TypeText = v.ViolationType.Text,
            v.ActionOrder,
            ActionTitle = v.RemedialAction != null ? v.RemedialAction.Title : null,
            v.Deduction,
            v.GuardianNotified,
            v.Notes,
            v.ActionExecuted,
            v.ReferredToCounsellor,
            v.AttachmentPath,
        }).ToListAsync(ct);

        // Sorting is done after loading, on the flattened rows, as the comment above notes.
        return flat.OrderByDescending(r => r.OccurredOn).ThenByDescending(r => r.Id)
            .Select(r => new ViolationRow(
                r.Id, r.StudentId, r.StudentName, r.NationalId, r.OccurredOn,
                r.DegreeTitle, r.DegreeNumber, r.TypeText, r.ActionOrder,
                r.ActionTitle, r.Deduction, r.GuardianNotified, r.Notes,
                r.ActionExecuted, r.ReferredToCounsellor, r.AttachmentPath))
            .ToList();
    }
}
