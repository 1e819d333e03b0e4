using Audit.EntityFramework;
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

    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<OrderTag>().HasKey(x => new { x.OrderId, x.TagId });
}
