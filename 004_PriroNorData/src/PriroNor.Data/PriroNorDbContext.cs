/*
 * Maps the school entities onto SQLite through EF Core: explicit keys, unique indexes and delete
 * rules come first, then a pass that gives every DateOnly and decimal property a converter.
 * Because the pass runs last, it covers every entity type the model holds by then, including types
 * reached only through navigations, such as Student's registrations.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PriroNor.Domain.Entities;

namespace PriroNor.Data;

/// <summary>قاعدة بيانات المدرسة المشفّرة. تُنشأ من <see cref="DatabaseBootstrapper.CreateContext"/> وحده.</summary>
public class PriroNorDbContext : DbContext
{
    public PriroNorDbContext(DbContextOptions<PriroNorDbContext> options) : base(options) { }

    public DbSet<Student> Students => Set<Student>();
    public DbSet<School> Schools => Set<School>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<EduSystem> EduSystems => Set<EduSystem>();
    public DbSet<Stage> Stages => Set<Stage>();
    public DbSet<Section> Sections => Set<Section>();
    public DbSet<Grade> Grades => Set<Grade>();
    public DbSet<Classroom> Classrooms => Set<Classroom>();
    public DbSet<Subject> Subjects => Set<Subject>();
    public DbSet<StudentMark> StudentMarks => Set<StudentMark>();
    public DbSet<Teacher> Teachers => Set<Teacher>();
    public DbSet<TeacherAssignment> TeacherAssignments => Set<TeacherAssignment>();
    public DbSet<TimetableEntry> TimetableEntries => Set<TimetableEntry>();
    public DbSet<ExamCommittee> ExamCommittees => Set<ExamCommittee>();
    public DbSet<CommitteeAllocation> CommitteeAllocations => Set<CommitteeAllocation>();
    public DbSet<CommitteeMember> CommitteeMembers => Set<CommitteeMember>();
    public DbSet<ExamRoom> ExamRooms => Set<ExamRoom>();
    public DbSet<BehaviorStage> BehaviorStages => Set<BehaviorStage>();
    public DbSet<ViolationDegree> ViolationDegrees => Set<ViolationDegree>();
    public DbSet<ViolationType> ViolationTypes => Set<ViolationType>();
    public DbSet<RemedialAction> RemedialActions => Set<RemedialAction>();
    public DbSet<PositiveBehaviorAction> PositiveBehaviorActions => Set<PositiveBehaviorAction>();
    public DbSet<StudentViolation> StudentViolations => Set<StudentViolation>();
    public DbSet<StudentPositiveRecord> StudentPositiveRecords => Set<StudentPositiveRecord>();
    public DbSet<AttendanceSummary> AttendanceSummaries => Set<AttendanceSummary>();
    public DbSet<AttendanceRecord> AttendanceRecords => Set<AttendanceRecord>();
    public DbSet<BiometricDevice> Devices => Set<BiometricDevice>();
    public DbSet<SyncLog> SyncLogs => Set<SyncLog>();
    public DbSet<SmsSettings> SmsSettings => Set<SmsSettings>();
    public DbSet<SmsTemplate> SmsTemplates => Set<SmsTemplate>();
    public DbSet<SmsMessage> SmsMessages => Set<SmsMessage>();

    // تاريخ ISO نصّاً فتصحّ المقارنة والترتيب في SQL؛ والعشري رقماً حقيقياً ليجمعه SQLite ويقارنه.
    private static readonly ValueConverter<DateOnly, string> DateOnlyAsText = new(
        d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        s => DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Decimals round-trip through double, so stored values keep only double precision rather than
    /// decimal's full precision.
    /// </summary>
    private static readonly ValueConverter<decimal, double> DecimalAsReal = new(d => (double)d, d => (decimal)d);

    protected override void OnModelCreating(ModelBuilder b)
    {
        // AppSetting has no Id, so Key is its primary key, and a second row with the same Key
        // fails on save.
        b.Entity<AppSetting>().HasKey(s => s.Key);
        // Reading a row goes through the empty setter, so the stored column is discarded and
        // IsActive still follows TerminationDate.
        b.Entity<Student>().Property(s => s.IsActive);
        // National IDs are unique within a school, not globally: the same ID may appear under two
        // SchoolIds.
        b.Entity<Student>().HasIndex(s => new { s.SchoolId, s.NationalId }).IsUnique();
        // Deleting a committee or an exam room sets the student's link to null instead of deleting
        // the student.
        b.Entity<Student>().HasOne(s => s.ExamCommittee).WithMany().OnDelete(DeleteBehavior.SetNull);
        b.Entity<Student>().HasOne(s => s.ExamRoom).WithMany().OnDelete(DeleteBehavior.SetNull);
        b.Entity<Subject>().HasIndex(s => s.Code).IsUnique();
        // A subject still referenced by marks cannot be deleted; its marks must be removed first.
        b.Entity<StudentMark>().HasOne(m => m.Subject).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<Teacher>().HasIndex(t => t.CivilId).IsUnique();
        b.Entity<TeacherAssignment>().HasIndex(a => new { a.TeacherId, a.SubjectId, a.ClassroomId }).IsUnique();
        // A classroom holds at most one entry per day and period; deleting a teacher leaves the
        // entry with a null teacher.
        b.Entity<TimetableEntry>().HasIndex(e => new { e.ClassroomId, e.Day, e.Period }).IsUnique();
        b.Entity<TimetableEntry>().HasOne(e => e.Teacher).WithMany().OnDelete(DeleteBehavior.SetNull);
        b.Entity<CommitteeAllocation>().HasOne(a => a.Committee).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<ExamRoom>().HasOne(r => r.Committee).WithMany().OnDelete(DeleteBehavior.SetNull);
        b.Entity<BehaviorStage>().HasIndex(s => s.Name).IsUnique();
        // A degree number is unique per stage and IsRemote value, so number 1 can exist once
        // remote and once not.
        b.Entity<ViolationDegree>().HasIndex(d => new { d.StageId, d.Number, d.IsRemote }).IsUnique();
        b.Entity<RemedialAction>().HasIndex(a => new { a.DegreeId, a.Order }).IsUnique();
        b.Entity<StudentViolation>().HasOne(v => v.ViolationType).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<AttendanceSummary>().HasIndex(s => new { s.DeviceUserNumber, s.Date }).IsUnique();
        b.Entity<AttendanceRecord>().HasIndex(r => new { r.DeviceId, r.DeviceUserNumber, r.PunchTime }).IsUnique();
        b.Entity<SmsTemplate>().HasIndex(t => t.Code).IsUnique();

        // ToList snapshots the types first because b.Entity(type) inside the loop may change the
        // model being enumerated.
        foreach (var type in b.Model.GetEntityTypes().Select(t => t.ClrType).ToList())
        foreach (var p in type.GetProperties())
        {
            // Unwraps Nullable<T> so DateOnly? and decimal? properties such as StudentMark.Mark
            // get the same converter; EF passes nulls through without calling it.
            var clr = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            if (clr == typeof(DateOnly)) b.Entity(type).Property(p.Name).HasConversion(DateOnlyAsText);
            else if (clr == typeof(decimal)) b.Entity(type).Property(p.Name).HasConversion(DecimalAsReal);
        }
    }
}
