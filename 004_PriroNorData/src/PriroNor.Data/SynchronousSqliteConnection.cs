using System.Data;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace PriroNor.Data;

/// <summary>
/// Under Mono, EF Core 3.1 begins and closes asynchronously through a helper that cannot initialise
/// (Mono's ValueTask is not the one of System.Threading.Tasks.Extensions, mono/mono#20996), so every
/// async query or save would fail. SQLite works synchronously anyway: these run the synchronous calls.
/// </summary>
internal sealed class SynchronousSqliteConnection(RelationalConnectionDependencies dependencies, IRawSqlCommandBuilder rawSqlCommandBuilder)
    : SqliteRelationalConnection(dependencies, rawSqlCommandBuilder)
{
    public override Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(BeginTransaction());

    public override Task<IDbContextTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        => Task.FromResult(BeginTransaction(isolationLevel));

    public override Task<bool> CloseAsync() => Task.FromResult(Close());
}
