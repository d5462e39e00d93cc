using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriroNor.Data.Migrations
{
    /// <inheritdoc />
    public partial class BehaviorRules : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "StudentPositiveRecords");

            migrationBuilder.DropTable(
                name: "StudentViolations");

            migrationBuilder.DropTable(
                name: "PositiveBehaviorActions");

            migrationBuilder.DropTable(
                name: "RemedialActions");

            migrationBuilder.DropTable(
                name: "ViolationTypes");

            migrationBuilder.DropTable(
                name: "ViolationDegrees");

            migrationBuilder.DropTable(
                name: "BehaviorStages");
        }
    }
}
