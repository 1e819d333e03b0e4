/*
 * Runs a web API over the audited ShopContext and serves each order's change history back as DTOs.
 * The history library joins through AddHistory and UseHistory, and the mapper gets its profile
 * through AddHistory. Order, tag and link endpoints write through ShopContext. The history
 * endpoints read through ReadHistoryDbContext, with OrderHistories finding every history that
 * touched the order or one of its tag links.
 */
using System.Linq.Expressions;
using AutoMapper;
using dalrimex.History;
using dalrimex.History.Application.Common.Helpers;
using dalrimex.History.Application.Histories;
using dalrimex.History.Domain.Histories;
using dalrimex.History.Persistence.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using HistoryRow = dalrimex.History.Domain.Histories.History;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHistory(builder.Configuration);
builder.Services.AddDbContext<ShopContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("Shop")));
builder.Services.AddSingleton(new MapperConfiguration(configuration => configuration.AddHistory()).CreateMapper());

var app = builder.Build();
app.UseHistory();
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ShopContext>().Database.EnsureCreated();
app.UseHeaderSignIn();

app.MapPost("/orders", async (ShopContext shop, Order order) =>
{
    shop.Add(order);
    await shop.SaveChangesAsync();
    return order;
});
app.MapPut("/orders/{id}", async (ShopContext shop, Guid id, Order body) =>
{
    // FindAsync looks the order up by primary key. Only Name is copied from the body, so any Id in
    // the body is ignored.
    var order = await shop.Orders.FindAsync(id);
    if (order == null)
        return Results.NotFound();
    order.Name = body.Name;
    await shop.SaveChangesAsync();
    return Results.Ok(order);
});
app.MapPost("/tags", async (ShopContext shop, Tag tag) =>
{
    shop.Add(tag);
    await shop.SaveChangesAsync();
    return tag;
});
app.MapPut("/orders/{id}/tags/{tagId}", async (ShopContext shop, Guid id, Guid tagId) =>
{
    // The pair is the composite key set in ShopContext, so linking the same tag to the same order
    // twice fails on save.
    shop.Add(new OrderTag { OrderId = id, TagId = tagId });
    await shop.SaveChangesAsync();
});
app.MapDelete("/orders/{id}/tags/{tagId}", async (ShopContext shop, Guid id, Guid tagId) =>
{
    // A new instance holding just the key is attached as deleted, so nothing is read first. EF
    // Core expects one row to be deleted and throws a concurrency exception if the link does not
    // exist.
    shop.Remove(new OrderTag { OrderId = id, TagId = tagId });
    await shop.SaveChangesAsync();
});

app.MapGet("/orders/{id}/history", (ShopContext shop, ReadHistoryDbContext read, IMapper mapper, Guid id) =>
    OrderHistories(shop.Model, read, id).Select(history =>
    {
        var historyDto = mapper.Map<HistoryDto>(history);
        // Adds only the entries for this order's row in the Orders table, leaving out other
        // entities saved in the same history.
        HistoryQueryHelpers.MapEntityEntries(history, historyDto, "Orders", "Id", id, mapper);
        foreach (var entry in history.GetEntriesByTableNameAndId("OrderTags", "OrderId", id))
        {
            var entryDto = mapper.Map<EntryDto>(entry);
            HistoryQueryHelpers.MapAssociationEntryDto(entryDto, "Tags", entry.Action, entry.ColumnValues["TagId"]);
            historyDto.Entries.Add(entryDto);
        }
        return historyDto;
    }));

app.MapGet("/orders/{id}/tags/history", (ShopContext shop, ReadHistoryDbContext read, IMapper mapper, Guid id) =>
{
    var orderHistories = OrderHistories(shop.Model, read, id);
    // Collects tag ids from every link entry in those histories. The query is deferred, so it runs
    // again for each history mapped below.
    var tagIds = orderHistories.SelectMany(h => h.GetEntriesByTableName("OrderTags")).Select(e => e.ColumnValues["TagId"].ToString()).Distinct();
    return ShopHistories.Find(read, entries => HistoryQueryHelpers.GetEntitiesHistoriesByAssociationExpression(
        typeof(Tag), shop.Model, orderHistories, StoreObjectIdentifier.Table("OrderTags", null), "TagId", entries)).Select(history =>
    {
        var historyDto = mapper.Map<HistoryDto>(history);
        foreach (var tagId in tagIds)
            HistoryQueryHelpers.MapEntityEntries(history, historyDto, "Tags", "Id", tagId, mapper);
        return historyDto;
    });
});

app.Run();

// The order's own histories and those of its tag links, oldest first.
static List<HistoryRow> OrderHistories(IModel model, ReadHistoryDbContext read, Guid id) => ShopHistories.Find(read, entries => Expression.OrElse(
    ShopHistories.JsonContains(entries, HistoryQueryHelpers.GetByTableAndPrimaryKeySpecs(typeof(Order), new { Id = id }, model)),
    ShopHistories.JsonContains(entries, HistoryQueryHelpers.GetByTableAndPrimaryKeySpecs(typeof(OrderTag), new { OrderId = id }, model, ["TagId"]))));
