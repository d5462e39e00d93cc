/*
 * Adds a behaviour-rules schema to a SQLite database through EF Core. It builds a hierarchy of
 * stages, then violation degrees, then remedial actions and violation types, plus a standalone
 * catalog of positive actions and two per-student record tables tied to an existing Students
 * table. Up creates each parent table before its children so every foreign key points at a table
 * that already exists, then adds the indexes. Down drops the tables in reverse dependency order.
 * Deletes cascade down the hierarchy and from students, but a violation record blocks deletion of
 * the violation type or remedial action it points to.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriroNor.Data.Migrations
{
    /// <inheritdoc />
    public partial class BehaviorRules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Root of the hierarchy: every degree needs a stage. Name is made unique by the index
            // created further down, while SortOrder has no uniqueness rule, so two stages can
            // share the same sort value.
            migrationBuilder.CreateTable(
                name: "BehaviorStages",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BehaviorStages", x => x.Id);
                });

            // Standalone catalog with no foreign keys. Its Points value is per action and is
            // separate from the Points stored on each student record.
            migrationBuilder.CreateTable(
                name: "PositiveBehaviorActions",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Text = table.Column<string>(nullable: false),
                    Points = table.Column<double>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PositiveBehaviorActions", x => x.Id);
                });

            // Each degree belongs to one stage. The unique index on (StageId, Number, IsRemote)
            // lets one stage hold the same Number twice, once with IsRemote true and once false.
            // For example, stage 1 can have two degree-2 rows, but not two remote degree-2 rows.
            migrationBuilder.CreateTable(
                name: "ViolationDegrees",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StageId = table.Column<int>(nullable: false),
                    Number = table.Column<int>(nullable: false),
                    Title = table.Column<string>(nullable: false),
                    IsRemote = table.Column<bool>(nullable: false),
                    DefaultDeduction = table.Column<double>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViolationDegrees", x => x.Id);
                    // Deleting a stage deletes its degrees. Through the next cascades it also
                    // deletes their remedial actions and violation types. If any violation record
                    // references one of those, the Restrict keys on StudentViolations make the
                    // whole stage delete fail while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_ViolationDegrees_BehaviorStages_StageId",
                        column: x => x.StageId,
                        principalTable: "BehaviorStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ordered steps per degree. Only Details may be null. The (DegreeId, Order) unique
            // index means degree 5 may have orders 1, 2 and 3 but not two rows with order 2, while
            // another degree may reuse the same numbers.
            migrationBuilder.CreateTable(
                name: "RemedialActions",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DegreeId = table.Column<int>(nullable: false),
                    Order = table.Column<int>(nullable: false),
                    Title = table.Column<string>(nullable: false),
                    Details = table.Column<string>(nullable: true),
                    Deduction = table.Column<double>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemedialActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RemedialActions_ViolationDegrees_DegreeId",
                        column: x => x.DegreeId,
                        principalTable: "ViolationDegrees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Types hang off a degree. Unlike the degree's non-null DefaultDeduction, the
            // Deduction column here may be null.
            migrationBuilder.CreateTable(
                name: "ViolationTypes",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DegreeId = table.Column<int>(nullable: false),
                    Text = table.Column<string>(nullable: false),
                    Deduction = table.Column<double>(nullable: true),
                    SortOrder = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViolationTypes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ViolationTypes_ViolationDegrees_DegreeId",
                        column: x => x.DegreeId,
                        principalTable: "ViolationDegrees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ids are long, unlike the int keys of the catalog tables. OccurredOn is stored as
            // text, so sorting or range filtering on it follows string order, not date order.
            // Points lives on the record itself, so it can differ from the action's current
            // Points.
            migrationBuilder.CreateTable(
                name: "StudentPositiveRecords",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(nullable: false),
                    ActionId = table.Column<int>(nullable: false),
                    OccurredOn = table.Column<string>(nullable: false),
                    Term = table.Column<int>(nullable: false),
                    Points = table.Column<double>(nullable: false),
                    Notes = table.Column<string>(nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentPositiveRecords", x => x.Id);
                    // Removing a positive action deletes every student record that used it.
                    table.ForeignKey(
                        name: "FK_StudentPositiveRecords_PositiveBehaviorActions_ActionId",
                        column: x => x.ActionId,
                        principalTable: "PositiveBehaviorActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Removing a student deletes that student's positive records.
                    table.ForeignKey(
                        name: "FK_StudentPositiveRecords_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RemedialActionId may be null while ActionOrder may not, so a row can carry an order
            // with no linked action. Each boolean flag and its matching text date (executed,
            // referred) are independent columns, and nothing in this schema ties them together.
            migrationBuilder.CreateTable(
                name: "StudentViolations",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(nullable: false),
                    ViolationTypeId = table.Column<int>(nullable: false),
                    OccurredOn = table.Column<string>(nullable: false),
                    Term = table.Column<int>(nullable: false),
                    ActionOrder = table.Column<int>(nullable: false),
                    RemedialActionId = table.Column<int>(nullable: true),
                    Deduction = table.Column<double>(nullable: false),
                    Notes = table.Column<string>(nullable: true),
                    RecordedBy = table.Column<string>(nullable: true),
                    GuardianNotified = table.Column<bool>(nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(nullable: false),
                    BatchId = table.Column<Guid>(nullable: true),
                    ActionExecuted = table.Column<bool>(nullable: false),
                    ActionExecutedOn = table.Column<string>(nullable: true),
                    ReferredToCounsellor = table.Column<bool>(nullable: false),
                    ReferredToCounsellorOn = table.Column<string>(nullable: true),
                    AttachmentPath = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentViolations", x => x.Id);
                    // A remedial action cannot be deleted while any violation references it. Rows
                    // with a null RemedialActionId reference nothing and are unaffected.
                    table.ForeignKey(
                        name: "FK_StudentViolations_RemedialActions_RemedialActionId",
                        column: x => x.RemedialActionId,
                        principalTable: "RemedialActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Removing a student deletes all of that student's violations.
                    table.ForeignKey(
                        name: "FK_StudentViolations_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A violation type cannot be deleted while any violation references it. This
                    // also blocks the cascades from a degree or stage that would reach that type.
                    table.ForeignKey(
                        name: "FK_StudentViolations_ViolationTypes_ViolationTypeId",
                        column: x => x.ViolationTypeId,
                        principalTable: "ViolationTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Inserting a second stage with an existing Name fails. The column sets no collation,
            // so SQLite's default binary comparison treats names that differ only in case as
            // distinct.
            migrationBuilder.CreateIndex(
                name: "IX_BehaviorStages_Name",
                table: "BehaviorStages",
                column: "Name",
                unique: true);

            // Enforces one row per order number within each degree, as traced at the table
            // definition.
            migrationBuilder.CreateIndex(
                name: "IX_RemedialActions_DegreeId_Order",
                table: "RemedialActions",
                columns: new[] { "DegreeId", "Order" },
                unique: true);

            // Non-unique indexes on the foreign-key columns support lookups by parent and the
            // checks SQLite runs when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_StudentPositiveRecords_ActionId",
                table: "StudentPositiveRecords",
                column: "ActionId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentPositiveRecords_StudentId",
                table: "StudentPositiveRecords",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentViolations_RemedialActionId",
                table: "StudentViolations",
                column: "RemedialActionId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentViolations_StudentId",
                table: "StudentViolations",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentViolations_ViolationTypeId",
                table: "StudentViolations",
                column: "ViolationTypeId");

            // The uniqueness rule described at the ViolationDegrees table.
            migrationBuilder.CreateIndex(
                name: "IX_ViolationDegrees_StageId_Number_IsRemote",
                table: "ViolationDegrees",
                columns: new[] { "StageId", "Number", "IsRemote" },
                unique: true);

            // Non-unique, so a degree can hold any number of violation types, including ones with
            // the same Text.
            migrationBuilder.CreateIndex(
                name: "IX_ViolationTypes_DegreeId",
                table: "ViolationTypes",
                column: "DegreeId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two record tables go first because they reference PositiveBehaviorActions,
            // RemedialActions and ViolationTypes, and none of those can be dropped while still
            // referenced.
            migrationBuilder.DropTable(
                name: "StudentPositiveRecords");

            migrationBuilder.DropTable(
                name: "StudentViolations");

            // Safe to drop only once StudentPositiveRecords is gone.
            migrationBuilder.DropTable(
                name: "PositiveBehaviorActions");

            // RemedialActions and ViolationTypes both reference ViolationDegrees, so they must go
            // before it and after StudentViolations.
            migrationBuilder.DropTable(
                name: "RemedialActions");

            migrationBuilder.DropTable(
                name: "ViolationTypes");

            migrationBuilder.DropTable(
                name: "ViolationDegrees");

            // Stages are dropped last as the root of the hierarchy. The Students table is left in
            // place, since this migration did not create it.
            migrationBuilder.DropTable(
                name: "BehaviorStages");
        }
    }
}
