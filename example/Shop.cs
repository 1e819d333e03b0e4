/*
 * Defines the shop's order, tag and order-tag link entities, the audited context that stores them,
 * and the query helper the example and tests use to read histories. ShopHistories.Find hands a
 * predicate builder the expression for a history's entries. It then wraps the result in a lambda
 * over History and runs it as an EF Core query. JsonContains builds one such predicate from a spec
 * string.
 */
using System.Linq.Expressions;
using Audit.EntityFramework;
using dalrimex.History.Application.Common.Helpers;
using dalrimex.History.Persistence.DbContexts;
using HistoryRow = dalrimex.History.Domain.Histories.History;
using Microsoft.EntityFrameworkCore;

public class Order
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class Tag
{
    public Guid Id { get; set; }
    public string Label { get; set; } = string.Empty;
}

public class OrderTag
{
    public Guid OrderId { get; set; }
    public Guid TagId { get; set; }
}

/// <summary>
/// The caller's own audited context, on a database of its own.
/// </summary>
public class ShopContext(DbContextOptions<ShopContext> options) : AuditDbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<OrderTag> OrderTags => Set<OrderTag>();

    /// <summary>
    /// OrderTag has no Id property, so its key is set here as the (OrderId, TagId) pair; EF Core
    /// would reject the entity type without a key.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<OrderTag>().HasKey(x => new { x.OrderId, x.TagId });
}

/// <summary>
/// Runs a predicate built on a history's entries against the read context, oldest first.
/// </summary>
public static class ShopHistories
{
    public static Expression JsonContains(Expression entries, string specs) => Expression.Call(HistoryQueryHelpers.EFFunctionsJsonContainsMethod,
        Expression.Property(null, typeof(EF), "Functions"), entries, Expression.Constant(specs));

    public static List<HistoryRow> Find(ReadHistoryDbContext read, Func<Expression, Expression> predicate)
    {
        var parameter = Expression.Parameter(typeof(HistoryRow));
        var body = predicate(HistoryQueryHelpers.GetHistoryEntriesPropertyExpression(parameter));
        return read.Histories.Where(Expression.Lambda<Func<HistoryRow, bool>>(body, parameter)).OrderBy(h => h.InsertedDate).ToList();
    }
}
