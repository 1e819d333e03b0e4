/*
 * Shared xUnit fixture that wires the history library into a bare service provider. The write and
 * read connection strings both name the history_tests database, and a separate history_tests_shop
 * database is recreated for ShopContext. Save runs one audited save, first setting the HttpContext
 * that carries the signed-in user's sub claim.
 */
using System.Security.Claims;
using dalrimex.History;
using dalrimex.History.Persistence.DbContexts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace dalrimex.History.Tests;

/// <summary>
/// Joins the library as a caller does: AddHistory, then UseHistory against a fresh history database.
/// </summary>
public sealed class HistoryFixture
{
    public const string Server = "Host=localhost;Username=postgres;Password=postgres;Database=";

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

    public ShopContext NewShop() => new(new DbContextOptionsBuilder<ShopContext>().UseNpgsql(Server + "history_tests_shop").Options);

    public async Task Save(Action<ShopContext> change, string? sub = null)
    {
        // With no sub the accessor is cleared, so the save runs without any context. Otherwise the
        // user holds only a sub claim.
        Services.GetRequiredService<IHttpContextAccessor>().HttpContext = sub == null ? null
            : new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", sub)])) };
        using var shop = NewShop();
        change(shop);
        await shop.SaveChangesAsync();
    }
}

/// <summary>
/// Test classes marked with this collection share one fixture instance, and xUnit runs them one
/// after another, not in parallel.
/// </summary>
[CollectionDefinition("History")]
public class HistoryCollection : ICollectionFixture<HistoryFixture>
{
}
