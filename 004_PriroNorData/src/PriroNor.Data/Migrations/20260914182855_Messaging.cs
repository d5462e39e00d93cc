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
    }
}
