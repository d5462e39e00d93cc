using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PriroNor.Data;

namespace PriroNor.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(PriroNorDbContext))]
[Migration("20260913224847_BehaviorRules")]
public partial class BehaviorRules : Migration
{
}
