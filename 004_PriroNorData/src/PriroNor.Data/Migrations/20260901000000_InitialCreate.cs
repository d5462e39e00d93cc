/*
 * Builds the starting SQLite schema through Entity Framework Core: Up creates the tables with
 * their keys and foreign keys and then adds the indexes, and Down drops the same tables again. Up
 * creates the tables that reference nothing first and the referencing tables after them, because
 * each foreign key must name a table that already exists. Down runs the other way, removing
 * dependants before the tables they point at. The delete action on each foreign key decides
 * whether removing a parent row cascades, clears a column or is refused, and several of these
 * actions chain together. Unique indexes carry the duplicate rules, such as one timetable slot per
 * classroom.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriroNor.Data.Migrations
{
    /// <summary>Everything before the behaviour rules: school structure, students, staff, timetable, committees, settings, devices and attendance.</summary>
    [DbContext(typeof(PriroNorDbContext))]
    [Migration("20260901000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Devices comes first among the tables without foreign keys, because SyncLogs and
            // AttendanceRecords point at it later. The Sqlite:Autoincrement annotation makes the
            // SQLite provider emit AUTOINCREMENT on the key, so ids of deleted rows are not handed
            // out again. CommKey and LastSyncUtc may be null, unlike the name and address fields.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    IpAddress = table.Column<string>(nullable: false),
                    Port = table.Column<int>(nullable: false),
                    MachineNumber = table.Column<int>(nullable: false),
                    CommKey = table.Column<string>(nullable: true),
                    LastSyncUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key, and no index makes Name, IpAddress or the Port and
                    // MachineNumber pair unique.
                    table.PrimaryKey("PK_Devices", x => x.Id);
                });

            // EduSystems is a lookup of a name and a SortOrder. Students refers to it with a
            // Restrict action, so an education system cannot be deleted while a student still
            // points at it.
            migrationBuilder.CreateTable(
                name: "EduSystems",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EduSystems", x => x.Id);
                });

            // ExamCommittees is the parent of four relations declared further down, each with its
            // own delete action. CommitteeMembers cascade, ExamRooms and Students have their
            // committee column set to null, and CommitteeAllocations restrict. Deleting a
            // committee that still has allocations is therefore refused. A committee without
            // allocations takes its members with it and leaves its rooms and students unassigned.
            migrationBuilder.CreateTable(
                name: "ExamCommittees",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    Venue = table.Column<string>(nullable: true),
                    Capacity = table.Column<int>(nullable: false),
                    IsActive = table.Column<bool>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    ModifiedAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExamCommittees", x => x.Id);
                });

            // Schools stores the optional Logo as a byte array, which the SQLite provider keeps as
            // a BLOB. Students cascade from this table, so deleting a school also tries to delete
            // its students. That delete fails for any student who still has attendance records or
            // summaries, because those relations restrict.
            migrationBuilder.CreateTable(
                name: "Schools",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    MinistryNumber = table.Column<string>(nullable: false),
                    IsActive = table.Column<bool>(nullable: false),
                    EducationDirectorate = table.Column<string>(nullable: true),
                    Logo = table.Column<byte[]>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Schools", x => x.Id);
                });

            // Sections is referenced only from Students.SectionId with Restrict, so a section can
            // be removed only after no student points at it.
            migrationBuilder.CreateTable(
                name: "Sections",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sections", x => x.Id);
                });

            // Settings is a key/value store whose primary key is the string Key itself, so it has
            // no generated id. Inserting the same key twice fails with a primary-key violation
            // instead of creating a second row. Value and Category may be null.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(nullable: false),
                    Value = table.Column<string>(nullable: true),
                    Category = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Settings has no foreign keys in either direction, so its place in the
                    // creation and drop order does not matter.
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // Stages heads a cascade chain: deleting a stage cascades to its Grades, each grade
            // cascades to its Classrooms, and each classroom cascades to its TimetableEntries. The
            // chain is refused as soon as a Restrict reference remains anywhere in it, for example
            // a student whose GradeId or ClassroomId points into that stage.
            migrationBuilder.CreateTable(
                name: "Stages",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Stages", x => x.Id);
                });

            // Subjects keeps MaxMark and PassMark as double columns. IX_Subjects_Code further down
            // makes Code unique, so two subjects cannot share a numeric code even though their Id
            // values differ.
            migrationBuilder.CreateTable(
                name: "Subjects",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<int>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    MaxMark = table.Column<double>(nullable: false),
                    PassMark = table.Column<double>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    IsActive = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a subject cascades to its TeacherAssignments and TimetableEntries,
                    // but it is refused while any StudentMarks row still references it.
                    table.PrimaryKey("PK_Subjects", x => x.Id);
                });

            // Teachers is created before TeacherAssignments and TimetableEntries, which both
            // reference it. IX_Teachers_CivilId makes CivilId unique across the whole table, not
            // per school, so the same civil id cannot be entered under two schools. SchoolId is a
            // required column but carries no foreign key here.
            migrationBuilder.CreateTable(
                name: "Teachers",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SchoolId = table.Column<int>(nullable: false),
                    CivilId = table.Column<string>(nullable: false),
                    FullName = table.Column<string>(nullable: false),
                    JobTitle = table.Column<string>(nullable: true),
                    Phone = table.Column<string>(nullable: true),
                    Email = table.Column<string>(nullable: true),
                    IsActive = table.Column<bool>(nullable: false),
                    ModifiedAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // Deleting a teacher removes that teacher's TeacherAssignments by cascade and
                    // sets TeacherId to null on their TimetableEntries, so those timetable slots
                    // remain without a teacher.
                    table.PrimaryKey("PK_Teachers", x => x.Id);
                });

            // SyncLogs keeps DeviceName as its own required string beside DeviceId, so renaming a
            // device changes nothing in existing log rows through this schema. FinishedUtc may be
            // null. TotalRecords, NewRecords and UpdatedRecords are required integers.
            migrationBuilder.CreateTable(
                name: "SyncLogs",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<int>(nullable: false),
                    DeviceName = table.Column<string>(nullable: false),
                    StartedUtc = table.Column<DateTime>(nullable: false),
                    FinishedUtc = table.Column<DateTime>(nullable: true),
                    Succeeded = table.Column<bool>(nullable: false),
                    Message = table.Column<string>(nullable: true),
                    TotalRecords = table.Column<int>(nullable: false),
                    NewRecords = table.Column<int>(nullable: false),
                    UpdatedRecords = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncLogs", x => x.Id);
                    // Cascade means deleting a device also deletes every sync log for it. The same
                    // device's AttendanceRecords cascade too.
                    table.ForeignKey(
                        name: "FK_SyncLogs_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CommitteeAllocations ties a committee to a grade and an optional classroom, with a
            // student count and SeatFrom and SeatTo bounds. Only CommitteeId is a foreign key, so
            // the database does not check GradeId or ClassroomId against Grades or Classrooms, and
            // no constraint relates the seat bounds to StudentCount.
            migrationBuilder.CreateTable(
                name: "CommitteeAllocations",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CommitteeId = table.Column<int>(nullable: false),
                    GradeId = table.Column<int>(nullable: false),
                    ClassroomId = table.Column<int>(nullable: true),
                    StudentCount = table.Column<int>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    SeatFrom = table.Column<int>(nullable: false),
                    SeatTo = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommitteeAllocations", x => x.Id);
                    // This Restrict is what blocks deleting an ExamCommittees row while
                    // allocations for it exist. Those allocations must be removed first.
                    table.ForeignKey(
                        name: "FK_CommitteeAllocations_ExamCommittees_CommitteeId",
                        column: x => x.CommitteeId,
                        principalTable: "ExamCommittees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CommitteeMembers stores each person's name, role, NationalId and phone on the row
            // itself rather than referencing Teachers. NationalId has no unique index, so the same
            // person may appear in several committees.
            migrationBuilder.CreateTable(
                name: "CommitteeMembers",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CommitteeId = table.Column<int>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    FullName = table.Column<string>(nullable: false),
                    Role = table.Column<string>(nullable: false),
                    JobTitle = table.Column<string>(nullable: true),
                    NationalId = table.Column<string>(nullable: false),
                    Phone = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommitteeMembers", x => x.Id);
                    // Cascade removes a committee's members together with the committee, once the
                    // committee's allocations are already gone.
                    table.ForeignKey(
                        name: "FK_CommitteeMembers_ExamCommittees_CommitteeId",
                        column: x => x.CommitteeId,
                        principalTable: "ExamCommittees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ExamRooms belong to a committee only optionally, since CommitteeId is nullable.
            // Capacity, AssignedCount and SeatStart are independent integers that the schema does
            // not tie to each other or to the Students rows that point at the room.
            migrationBuilder.CreateTable(
                name: "ExamRooms",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CommitteeId = table.Column<int>(nullable: true),
                    Name = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    Capacity = table.Column<int>(nullable: false),
                    AssignedCount = table.Column<int>(nullable: false),
                    SeatStart = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExamRooms", x => x.Id);
                    // SetNull detaches rooms from a deleted committee instead of deleting them.
                    // This works only because CommitteeId was declared nullable above.
                    table.ForeignKey(
                        name: "FK_ExamRooms_ExamCommittees_CommitteeId",
                        column: x => x.CommitteeId,
                        principalTable: "ExamCommittees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Grades comes after Stages because its required StageId references that table.
            migrationBuilder.CreateTable(
                name: "Grades",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    SeatStart = table.Column<int>(nullable: false),
                    StageId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Grades", x => x.Id);
                    // Cascade from Stages means deleting a stage removes its grades, unless a
                    // Restrict reference from Students or from a dependant of the grade's
                    // classrooms blocks the delete.
                    table.ForeignKey(
                        name: "FK_Grades_Stages_StageId",
                        column: x => x.StageId,
                        principalTable: "Stages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Classrooms depends on Grades through a required GradeId, so each classroom belongs
            // to exactly one grade.
            migrationBuilder.CreateTable(
                name: "Classrooms",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    GradeId = table.Column<int>(nullable: false),
                    SeatStart = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Classrooms", x => x.Id);
                    // Cascade from Grades means removing a grade removes its classrooms, and that
                    // in turn cascades to their TimetableEntries. The Restrict references to a
                    // classroom from Students, TeacherAssignments and StudentClassroomRegistration
                    // block the whole delete.
                    table.ForeignKey(
                        name: "FK_Classrooms_Grades_GradeId",
                        column: x => x.GradeId,
                        principalTable: "Grades",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Students is created only after every table it references: Classrooms, EduSystems,
            // ExamCommittees, ExamRooms, Grades, Schools and Sections. Only SchoolId among its
            // foreign keys is required. The rest are nullable, so a student can exist without a
            // grade, classroom, section, education system or exam placement. DeviceUserId and
            // SeatNumber are plain nullable integers with no constraint.
            migrationBuilder.CreateTable(
                name: "Students",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SchoolId = table.Column<int>(nullable: false),
                    NationalId = table.Column<string>(nullable: false),
                    FullName = table.Column<string>(nullable: false),
                    TerminationDate = table.Column<DateTime>(nullable: true),
                    IsActive = table.Column<bool>(nullable: false),
                    RegistrationStatus = table.Column<string>(nullable: true),
                    EnrollmentStatus = table.Column<string>(nullable: true),
                    Nationality = table.Column<string>(nullable: true),
                    GuardianName = table.Column<string>(nullable: true),
                    GuardianPhone = table.Column<string>(nullable: true),
                    Barcode = table.Column<string>(nullable: true),
                    EduSystemId = table.Column<int>(nullable: true),
                    SectionId = table.Column<int>(nullable: true),
                    GradeId = table.Column<int>(nullable: true),
                    ClassroomId = table.Column<int>(nullable: true),
                    DeviceUserId = table.Column<int>(nullable: true),
                    SortOrder = table.Column<int>(nullable: false),
                    DisplayOrder = table.Column<int>(nullable: false),
                    SeatNumber = table.Column<int>(nullable: true),
                    ExamCommitteeId = table.Column<int>(nullable: true),
                    ExamRoomId = table.Column<int>(nullable: true),
                    ModifiedAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // The later unique index IX_Students_SchoolId_NationalId allows one student
                    // per NationalId within a school. The same NationalId may still appear once in
                    // each of two different schools.
                    table.PrimaryKey("PK_Students", x => x.Id);
                    // Restrict keeps a classroom from being deleted while students are still in
                    // it. The same rule applies below to education systems, grades and sections.
                    table.ForeignKey(
                        name: "FK_Students_Classrooms_ClassroomId",
                        column: x => x.ClassroomId,
                        principalTable: "Classrooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Students_EduSystems_EduSystemId",
                        column: x => x.EduSystemId,
                        principalTable: "EduSystems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // SetNull on the exam committee and exam room references clears a student's
                    // exam placement when the committee or room is deleted, and the student row
                    // stays.
                    table.ForeignKey(
                        name: "FK_Students_ExamCommittees_ExamCommitteeId",
                        column: x => x.ExamCommitteeId,
                        principalTable: "ExamCommittees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Students_ExamRooms_ExamRoomId",
                        column: x => x.ExamRoomId,
                        principalTable: "ExamRooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Students_Grades_GradeId",
                        column: x => x.GradeId,
                        principalTable: "Grades",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This is the only cascade on Students. Deleting a school deletes its
                    // students, and through them their classroom registrations and marks, unless
                    // their attendance rows restrict the delete.
                    table.ForeignKey(
                        name: "FK_Students_Schools_SchoolId",
                        column: x => x.SchoolId,
                        principalTable: "Schools",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Students_Sections_SectionId",
                        column: x => x.SectionId,
                        principalTable: "Sections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // TeacherAssignments records which teacher gives which subject, optionally in a
            // specific classroom, with a count of weekly periods. Its later unique index on
            // TeacherId, SubjectId and ClassroomId uses SQLite's rule that nulls never equal each
            // other. Several rows with a null ClassroomId for the same teacher and subject are
            // therefore accepted, while a repeated triple that names a classroom is rejected.
            migrationBuilder.CreateTable(
                name: "TeacherAssignments",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TeacherId = table.Column<int>(nullable: false),
                    SubjectId = table.Column<int>(nullable: false),
                    ClassroomId = table.Column<int>(nullable: true),
                    WeeklyPeriods = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TeacherAssignments", x => x.Id);
                    // Restrict on the classroom means a classroom with assignments cannot be
                    // deleted until the assignments are removed. The subject and teacher
                    // references below cascade instead.
                    table.ForeignKey(
                        name: "FK_TeacherAssignments_Classrooms_ClassroomId",
                        column: x => x.ClassroomId,
                        principalTable: "Classrooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TeacherAssignments_Subjects_SubjectId",
                        column: x => x.SubjectId,
                        principalTable: "Subjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TeacherAssignments_Teachers_TeacherId",
                        column: x => x.TeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TimetableEntries places one subject, an optional teacher and a free-text Hall into a
            // Day and Period slot of a classroom. Day and Period are plain integers with no range
            // check. The later unique index on ClassroomId, Day and Period allows one entry per
            // slot, so a second row for classroom 3, day 1, period 2 is rejected.
            migrationBuilder.CreateTable(
                name: "TimetableEntries",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClassroomId = table.Column<int>(nullable: false),
                    Day = table.Column<int>(nullable: false),
                    Period = table.Column<int>(nullable: false),
                    SubjectId = table.Column<int>(nullable: false),
                    TeacherId = table.Column<int>(nullable: true),
                    Hall = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TimetableEntries", x => x.Id);
                    // The classroom and subject references both cascade, so deleting either
                    // empties the matching timetable slots. A deleted teacher only clears
                    // TeacherId.
                    table.ForeignKey(
                        name: "FK_TimetableEntries_Classrooms_ClassroomId",
                        column: x => x.ClassroomId,
                        principalTable: "Classrooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TimetableEntries_Subjects_SubjectId",
                        column: x => x.SubjectId,
                        principalTable: "Subjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TimetableEntries_Teachers_TeacherId",
                        column: x => x.TeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // AttendanceRecords uses a 64-bit long key, unlike the int keys elsewhere. Each row is
            // a punch tied to a required device and an optional student. DeviceUserNumber and
            // PersonName sit on the row itself, so a punch with no matching student still keeps
            // the device's user number and the name.
            migrationBuilder.CreateTable(
                name: "AttendanceRecords",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<int>(nullable: false),
                    StudentId = table.Column<int>(nullable: true),
                    DeviceUserNumber = table.Column<int>(nullable: false),
                    PersonName = table.Column<string>(nullable: true),
                    PunchTime = table.Column<DateTime>(nullable: false),
                    PunchType = table.Column<int>(nullable: false),
                    VerifyMode = table.Column<int>(nullable: false),
                    Source = table.Column<int>(nullable: false),
                    WorkCode = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceRecords", x => x.Id);
                    // Deleting a device cascades to its punches. The Restrict on StudentId means a
                    // student with punches cannot be deleted until those rows are removed or their
                    // StudentId is cleared.
                    table.ForeignKey(
                        name: "FK_AttendanceRecords_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AttendanceRecords_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AttendanceSummaries holds per-day rows keyed by DeviceUserNumber and a Date stored
            // as a string, not a DateTime, so the unique index compares the exact text. The table
            // has no DeviceId, so the index allows one row per user number and date whichever
            // device the punches came from. CheckIn and CheckOut are nullable, while Status,
            // Closure and the minute counters are required integers.
            migrationBuilder.CreateTable(
                name: "AttendanceSummaries",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceUserNumber = table.Column<int>(nullable: false),
                    Date = table.Column<string>(nullable: false),
                    StudentId = table.Column<int>(nullable: true),
                    PersonName = table.Column<string>(nullable: true),
                    CheckIn = table.Column<DateTime>(nullable: true),
                    CheckOut = table.Column<DateTime>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    LateMinutes = table.Column<int>(nullable: false),
                    EarlyLeaveMinutes = table.Column<int>(nullable: false),
                    WorkMinutes = table.Column<int>(nullable: false),
                    Notes = table.Column<string>(nullable: true),
                    Closure = table.Column<int>(nullable: false),
                    ModifiedAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceSummaries", x => x.Id);
                    // StudentId is optional here, and like AttendanceRecords it restricts the
                    // deletion of a student who still has summaries.
                    table.ForeignKey(
                        name: "FK_AttendanceSummaries_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // StudentClassroomRegistration keeps a student's classroom registrations, with an
            // IsCurrent flag and a termination cause and date. ClassroomId is nullable, so a
            // registration row may exist without a classroom.
            migrationBuilder.CreateTable(
                name: "StudentClassroomRegistration",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(nullable: false),
                    ClassroomId = table.Column<int>(nullable: true),
                    IsCurrent = table.Column<bool>(nullable: false),
                    TerminationCause = table.Column<string>(nullable: true),
                    TerminationDate = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentClassroomRegistration", x => x.Id);
                    // Restrict on the classroom means a classroom that any registration row points
                    // at cannot be deleted. The student reference below cascades, so a student's
                    // registrations go with the student.
                    table.ForeignKey(
                        name: "FK_StudentClassroomRegistration_Classrooms_ClassroomId",
                        column: x => x.ClassroomId,
                        principalTable: "Classrooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StudentClassroomRegistration_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StudentMarks stores a nullable double Mark per student and subject row, so a null
            // Mark stays distinct from a stored zero. There is no unique index on StudentId and
            // SubjectId, so the schema allows more than one row for the same pair.
            migrationBuilder.CreateTable(
                name: "StudentMarks",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(nullable: false),
                    SubjectId = table.Column<int>(nullable: false),
                    Mark = table.Column<double>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentMarks", x => x.Id);
                    // Marks go with a deleted student by cascade. The Restrict on SubjectId below
                    // keeps a subject from being deleted while marks reference it.
                    table.ForeignKey(
                        name: "FK_StudentMarks_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_StudentMarks_Subjects_SubjectId",
                        column: x => x.SubjectId,
                        principalTable: "Subjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes are created only after all tables exist. Each foreign key column gets a
            // single-column index, except where a composite unique index below already starts with
            // that column.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_StudentId",
                table: "AttendanceRecords",
                column: "StudentId");

            // This unique index rejects a second punch with the same device, user number and exact
            // PunchTime, for example device 1 and user 17 at 07:45:00 stored twice. Because
            // DeviceId leads the index, it also serves lookups by device, so no separate DeviceId
            // index is created.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_DeviceId_DeviceUserNumber_PunchTime",
                table: "AttendanceRecords",
                columns: new[] { "DeviceId", "DeviceUserNumber", "PunchTime" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSummaries_StudentId",
                table: "AttendanceSummaries",
                column: "StudentId");

            // Allows one summary per DeviceUserNumber and Date text. A second row for user 17 on
            // the same date string fails, but the same day written in a different text format
            // counts as a different date.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSummaries_DeviceUserNumber_Date",
                table: "AttendanceSummaries",
                columns: new[] { "DeviceUserNumber", "Date" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Classrooms_GradeId",
                table: "Classrooms",
                column: "GradeId");

            migrationBuilder.CreateIndex(
                name: "IX_CommitteeAllocations_CommitteeId",
                table: "CommitteeAllocations",
                column: "CommitteeId");

            migrationBuilder.CreateIndex(
                name: "IX_CommitteeMembers_CommitteeId",
                table: "CommitteeMembers",
                column: "CommitteeId");

            migrationBuilder.CreateIndex(
                name: "IX_ExamRooms_CommitteeId",
                table: "ExamRooms",
                column: "CommitteeId");

            migrationBuilder.CreateIndex(
                name: "IX_Grades_StageId",
                table: "Grades",
                column: "StageId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentClassroomRegistration_ClassroomId",
                table: "StudentClassroomRegistration",
                column: "ClassroomId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentClassroomRegistration_StudentId",
                table: "StudentClassroomRegistration",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentMarks_StudentId",
                table: "StudentMarks",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentMarks_SubjectId",
                table: "StudentMarks",
                column: "SubjectId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_ClassroomId",
                table: "Students",
                column: "ClassroomId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_EduSystemId",
                table: "Students",
                column: "EduSystemId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_ExamCommitteeId",
                table: "Students",
                column: "ExamCommitteeId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_ExamRoomId",
                table: "Students",
                column: "ExamRoomId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_GradeId",
                table: "Students",
                column: "GradeId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_SectionId",
                table: "Students",
                column: "SectionId");

            // SchoolId leads this index, so it also serves the SchoolId foreign key and no
            // separate IX_Students_SchoolId is created.
            migrationBuilder.CreateIndex(
                name: "IX_Students_SchoolId_NationalId",
                table: "Students",
                columns: new[] { "SchoolId", "NationalId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Subjects_Code",
                table: "Subjects",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SyncLogs_DeviceId",
                table: "SyncLogs",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_TeacherAssignments_ClassroomId",
                table: "TeacherAssignments",
                column: "ClassroomId");

            migrationBuilder.CreateIndex(
                name: "IX_TeacherAssignments_SubjectId",
                table: "TeacherAssignments",
                column: "SubjectId");

            // TeacherId leads this index, so it doubles as the index for the TeacherId foreign
            // key. Rows whose ClassroomId is null never collide under it.
            migrationBuilder.CreateIndex(
                name: "IX_TeacherAssignments_TeacherId_SubjectId_ClassroomId",
                table: "TeacherAssignments",
                columns: new[] { "TeacherId", "SubjectId", "ClassroomId" },
                unique: true);

            // CivilId must be unique across all teachers, whatever their SchoolId.
            migrationBuilder.CreateIndex(
                name: "IX_Teachers_CivilId",
                table: "Teachers",
                column: "CivilId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TimetableEntries_SubjectId",
                table: "TimetableEntries",
                column: "SubjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TimetableEntries_TeacherId",
                table: "TimetableEntries",
                column: "TeacherId");

            // This index serves both the classroom foreign key and the slot rule: within a
            // classroom, each pair of Day and Period may appear only once.
            migrationBuilder.CreateIndex(
                name: "IX_TimetableEntries_ClassroomId_Day_Period",
                table: "TimetableEntries",
                columns: new[] { "ClassroomId", "Day", "Period" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first drops the tables that nothing references: attendance, committee
            // allocations and members, settings, registrations, marks, sync logs, assignments and
            // timetable. This way no foreign key still points at a table when it is dropped.
            migrationBuilder.DropTable(
                name: "AttendanceRecords");

            migrationBuilder.DropTable(
                name: "AttendanceSummaries");

            migrationBuilder.DropTable(
                name: "CommitteeAllocations");

            migrationBuilder.DropTable(
                name: "CommitteeMembers");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "StudentClassroomRegistration");

            migrationBuilder.DropTable(
                name: "StudentMarks");

            migrationBuilder.DropTable(
                name: "SyncLogs");

            migrationBuilder.DropTable(
                name: "TeacherAssignments");

            migrationBuilder.DropTable(
                name: "TimetableEntries");

            // Students can be dropped only now, after AttendanceRecords, AttendanceSummaries,
            // StudentClassroomRegistration and StudentMarks, which reference it, are gone.
            migrationBuilder.DropTable(
                name: "Students");

            // Devices follows the removal of SyncLogs and AttendanceRecords, which are its only
            // dependants.
            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "Subjects");

            migrationBuilder.DropTable(
                name: "Teachers");

            // Classrooms is dropped after Students, TeacherAssignments, TimetableEntries and
            // StudentClassroomRegistration, which reference it, and before Grades, which it
            // references.
            migrationBuilder.DropTable(
                name: "Classrooms");

            migrationBuilder.DropTable(
                name: "EduSystems");

            // ExamRooms is dropped after Students, which reference it, and before ExamCommittees,
            // which it references.
            migrationBuilder.DropTable(
                name: "ExamRooms");

            migrationBuilder.DropTable(
                name: "Schools");

            migrationBuilder.DropTable(
                name: "Sections");

            // Grades follows its dependants Classrooms and Students and comes before Stages, which
            // it references.
            migrationBuilder.DropTable(
                name: "Grades");

            migrationBuilder.DropTable(
                name: "ExamCommittees");

            // Stages is dropped last, because its only dependant, Grades, is already gone.
            migrationBuilder.DropTable(
                name: "Stages");
        }
    }
}
