// Stand-in for EF Core 7's bulk operations (ExecuteDeleteAsync, ExecuteUpdateAsync with SetProperty), which
// EF Core 3.1 on net48 lacks: the matching rows are loaded into the query's own context, removed or set there,
// saved, and their count returned.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Query;

namespace Microsoft.EntityFrameworkCore;

public static class BulkOperationExtensions
{
    public static async Task<int> ExecuteDeleteAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
        where TSource : class
    {
        var context = ContextOf(source);
        var rows = await source.AsTracking().ToListAsync(cancellationToken);
        context.RemoveRange(rows);
        await context.SaveChangesAsync(cancellationToken);
        return rows.Count;
    }

    public static async Task<int> ExecuteUpdateAsync<TSource>(this IQueryable<TSource> source,
        Func<SetPropertyCalls<TSource>, SetPropertyCalls<TSource>> setPropertyCalls, CancellationToken cancellationToken = default)
        where TSource : class
    {
        var context = ContextOf(source);
        var rows = await source.AsTracking().ToListAsync(cancellationToken);
        var calls = setPropertyCalls(new SetPropertyCalls<TSource>());
        foreach (var row in rows)
            calls.Apply(row);
        await context.SaveChangesAsync(cancellationToken);
        return rows.Count;
    }

    // EF Core 3.1 keeps the context behind the query provider: provider → query compiler → query context factory.
    private static DbContext ContextOf(IQueryable source)
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        var compiler = source.Provider.GetType().GetField("_queryCompiler", Private)!.GetValue(source.Provider);
        var factory = (IQueryContextFactory)compiler.GetType().GetField("_queryContextFactory", Private)!.GetValue(compiler);
        return factory.Create().Context;
    }
}

/// <summary>The property assignments of one <see cref="BulkOperationExtensions.ExecuteUpdateAsync{TSource}"/> call.</summary>
public sealed class SetPropertyCalls<TSource>
{
    private readonly List<Action<TSource>> _setters = [];

    public SetPropertyCalls<TSource> SetProperty<TProperty>(Expression<Func<TSource, TProperty>> propertyExpression, TProperty valueExpression)
    {
        var property = (PropertyInfo)((MemberExpression)propertyExpression.Body).Member;
        _setters.Add(row => property.SetValue(row, valueExpression));
        return this;
    }

    internal void Apply(TSource row)
    {
        foreach (var set in _setters)
            set(row);
    }
}
