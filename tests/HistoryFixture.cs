using System.Security.Claims;
using Audit.EntityFramework;
using dalrimex.History;
using dalrimex.History.Persistence.DbContexts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace dalrimex.History.Tests;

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
/// The caller's own audited context.
/// </summary>
public class ShopContext(DbContextOptions options) : AuditDbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<OrderTag> OrderTags => Set<OrderTag>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<OrderTag>().HasKey(x => new { x.OrderId, x.TagId });
}

/// <summary>
/// Joins the library as a caller does: AddHistory, then UseHistory against a fresh history database.
/// </summary>
public sealed class HistoryFixture
{
    private const string Server = "Host=localhost;Username=postgres;Password=postgres;Database=";

    public IServiceProvider Services { get; }

    public HistoryFixture()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Database"] = Server + "history_tests",
            ["ConnectionStrings:ReadDatabase"] = Server + "history_tests",
        }).Build();
        Services = new ServiceCollection().AddHistory(configuration).BuildServiceProvider();
        using (var scope = Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<HistoryDbContext>().Database.EnsureDeleted();
        new ApplicationBuilder(Services).UseHistory();

        using var shop = NewShop();
        shop.Database.EnsureDeleted();
        shop.Database.EnsureCreated();
    }

    public ShopContext NewShop() => new(new DbContextOptionsBuilder().UseNpgsql(Server + "history_tests_shop").Options);

    public async Task Save(Action<ShopContext> change, string? sub = null)
    {
        Services.GetRequiredService<IHttpContextAccessor>().HttpContext = sub == null ? null
            : new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", sub)])) };
        using var shop = NewShop();
        change(shop);
        await shop.SaveChangesAsync();
    }
}

[CollectionDefinition("History")]
public class HistoryCollection : ICollectionFixture<HistoryFixture>
{
}
