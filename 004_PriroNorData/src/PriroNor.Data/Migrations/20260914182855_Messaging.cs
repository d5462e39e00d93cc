/*
 * Creates the SQLite schema for SMS messaging: one table of provider settings, one of reusable
 * message templates, and one of message records that may point at a student. Up adds the three
 * tables, then the indexes on message student and template code, and Down drops all three tables.
 * The foreign key to Students means the Students table must already exist when Up runs. Messages
 * keep their template code and violation id as plain columns, with no constraint tying them to
 * SmsTemplates or to any other table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

namespace PriroNor.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PriroNorDbContext))]
    [Migration("20260914182855_Messaging")]
    public partial class Messaging : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds provider connection details, quiet hours and the last fetched balance; Method
            // and BodyFormat are stored as integers, and only the provider code, provider name,
            // country code, flags and hour values are required. Nothing here limits the table to a
            // single row.
            migrationBuilder.CreateTable(
                name: "SmsSettings",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IsEnabled = table.Column<bool>(nullable: false),
                    ProviderCode = table.Column<string>(nullable: false),
                    ProviderName = table.Column<string>(nullable: false),
                    SendUrl = table.Column<string>(nullable: true),
                    Method = table.Column<int>(nullable: false),
                    BodyFormat = table.Column<int>(nullable: false),
                    BodyTemplate = table.Column<string>(nullable: true),
                    Headers = table.Column<string>(nullable: true),
                    Username = table.Column<string>(nullable: true),
                    Password = table.Column<string>(nullable: true),
                    SenderName = table.Column<string>(nullable: true),
                    BalanceUrl = table.Column<string>(nullable: true),
                    CountryCode = table.Column<string>(nullable: false),
                    SuccessMarker = table.Column<string>(nullable: true),
                    TestNumber = table.Column<string>(nullable: true),
                    QuietFromHour = table.Column<int>(nullable: false),
                    QuietToHour = table.Column<int>(nullable: false),
                    LastBalance = table.Column<string>(nullable: true),
                    LastBalanceAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id makes SQLite use AUTOINCREMENT, so
                    // ids of deleted rows are not handed out again.
                    table.PrimaryKey("PK_SmsSettings", x => x.Id);
                });

            // Templates are looked up by Code, which the unique index created at the end of Up
            // keeps distinct.
            migrationBuilder.CreateTable(
                name: "SmsTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(nullable: false),
                    Title = table.Column<string>(nullable: false),
                    Body = table.Column<string>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false),
                    IsEnabled = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // SortOrder and IsEnabled are required integers, so every template row carries
                    // an explicit order and enabled flag.
                    table.PrimaryKey("PK_SmsTemplates", x => x.Id);
                });

            // Message ids are 64-bit, unlike the int ids of the other two tables; StudentId and
            // ViolationId are nullable, so a message can be stored without either.
            migrationBuilder.CreateTable(
                name: "SmsMessages",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(nullable: true),
                    ViolationId = table.Column<long>(nullable: true),
                    PhoneNumber = table.Column<string>(nullable: false),
                    Body = table.Column<string>(nullable: false),
                    TemplateCode = table.Column<string>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    ProviderResponse = table.Column<string>(nullable: true),
                    SentAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // Status is a required integer, while ProviderResponse and SentAtUtc stay null
                    // until they are filled in.
                    table.PrimaryKey("PK_SmsMessages", x => x.Id);
                    // With Restrict, a student row that still has messages cannot be deleted while
                    // foreign keys are enforced; a null StudentId is allowed and skips the check.
                    table.ForeignKey(
                        name: "FK_SmsMessages_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQLite does not index foreign key columns on its own, so this index serves lookups
            // of a student's messages and the foreign key checks made when a student is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_StudentId",
                table: "SmsMessages",
                column: "StudentId");

            // The unique index makes a second template with the same Code fail on insert; with
            // SQLite's default binary collation, codes differing only in letter case count as
            // distinct.
            migrationBuilder.CreateIndex(
                name: "IX_SmsTemplates_Code",
                table: "SmsTemplates",
                column: "Code",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its indexes, so Down needs no separate index drops.
            migrationBuilder.DropTable(
                name: "SmsMessages");

            // Drops the settings table created first in Up.
            migrationBuilder.DropTable(
                name: "SmsSettings");

            // Drops the templates table together with its unique index on Code.
            migrationBuilder.DropTable(
                name: "SmsTemplates");
        }
    }
}
