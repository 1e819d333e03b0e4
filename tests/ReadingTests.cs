/*
 * Tests the reading side: finding history rows by an entity's table and key, finding linked
 * entities through association rows, mapping rows to DTOs, and the read-only context. Each test
 * saves through the fixture with fresh GUIDs, so rows left by other tests never match. It then
 * queries through ShopHistories.Find on a scoped ReadHistoryDbContext.
 */
using System.Linq.Expressions;
using AutoMapper;
using dalrimex.History.Application.Common.Helpers;
using dalrimex.History.Application.Histories;
using dalrimex.History.Persistence.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using HistoryRow = dalrimex.History.Domain.Histories.History;

namespace dalrimex.History.Tests;

[Collection("History")]
public class ReadingTests(HistoryFixture fixture)
{
    /// <summary>
    /// Only the model is needed, for table and column names, so the context gets no connection
    /// string.
    /// </summary>
    private static readonly IModel ShopModel = new ShopContext(new DbContextOptionsBuilder<ShopContext>().UseNpgsql().Options).Model;

    private List<HistoryRow> Find(Func<Expression, Expression> predicate)
    {
        using var scope = fixture.Services.CreateScope();
        // Find returns a materialized list, so the context can be disposed with the scope right
        // after.
        return ShopHistories.Find(scope.ServiceProvider.GetRequiredService<ReadHistoryDbContext>(), predicate);
    }

    private List<HistoryRow> FindByKey(Type type, object entity, IEnumerable<string>? foreignKeysToIgnore = null)
        => Find(entries => ShopHistories.JsonContains(entries, HistoryQueryHelpers.GetByTableAndPrimaryKeySpecs(type, entity, ShopModel, foreignKeysToIgnore)));

    [Fact]
    public async Task An_entitys_histories_are_found_by_table_and_key()
    {
        var order = new Order { Id = Guid.NewGuid(), Name = "first" };
        var other = new Order { Id = Guid.NewGuid(), Name = "other" };
        await fixture.Save(shop => shop.Add(order));
        await fixture.Save(shop => shop.Add(other));
        await fixture.Save(shop => shop.Update(order).Entity.Name = "second");

        // Only the order's two histories come back, oldest first: the insert and then the update.
        // The other order's insert does not match.
        var histories = FindByKey(typeof(Order), order);

        Assert.Equal(["Insert", "Update"], histories.Select(h => h.Data.EntityFrameworkEvent.Entries.Single().Action));
        Assert.All(histories, h => Assert.Equal(order.Id.ToString(), h.Data.EntityFrameworkEvent.Entries.Single().PrimaryKey["Id"].ToString()));
    }

    [Fact]
    public async Task Ignored_foreign_keys_find_association_rows_by_the_remaining_key()
    {
        var orderId = Guid.NewGuid();
        var links = new[] { new OrderTag { OrderId = orderId, TagId = Guid.NewGuid() }, new OrderTag { OrderId = orderId, TagId = Guid.NewGuid() } };
        foreach (var link in links)
            await fixture.Save(shop => shop.Add(link));

        // With the full key, only the row for links[0] matches. Ignoring TagId leaves OrderId,
        // which both links share, so both rows match.
        Assert.Single(FindByKey(typeof(OrderTag), links[0]));
        Assert.Equal(2, FindByKey(typeof(OrderTag), links[0], [nameof(OrderTag.TagId)]).Count);
    }

    [Fact]
    public async Task Linked_entities_histories_are_found_through_association_rows()
    {
        var order = new Order { Id = Guid.NewGuid(), Name = "linked" };
        var tags = new[] { new Tag { Id = Guid.NewGuid(), Label = "a" }, new Tag { Id = Guid.NewGuid(), Label = "b" }, new Tag { Id = Guid.NewGuid(), Label = "unlinked" } };
        foreach (var tag in tags)
            await fixture.Save(shop => shop.Add(tag));
        await fixture.Save(shop => shop.Add(order));
        // Both links go in one save, so a single history holds both association entries.
        await fixture.Save(shop => shop.AddRange(tags[..2].Select(tag => new OrderTag { OrderId = order.Id, TagId = tag.Id })));
        var associationTable = StoreObjectIdentifier.Table(ShopModel.FindEntityType(typeof(OrderTag))!.GetTableName()!, null);
        List<HistoryRow> LinkedTo(IEnumerable<HistoryRow> histories) => Find(entries =>
            HistoryQueryHelpers.GetEntitiesHistoriesByAssociationExpression(typeof(Tag), ShopModel, histories, associationTable, nameof(OrderTag.TagId), entries));

        // Passes only OrderId and ignores TagId to get every link history of the order. It then
        // finds the histories of the tags named by those links: a and b in save order, not the
        // unlinked tag.
        var tagHistories = LinkedTo(FindByKey(typeof(OrderTag), new { OrderId = order.Id }, [nameof(OrderTag.TagId)]));

        Assert.Equal(tags[..2].Select(tag => tag.Id.ToString()),
            tagHistories.Select(h => h.Data.EntityFrameworkEvent.Entries.Single().PrimaryKey["Id"].ToString()));
        // The order's own histories hold no OrderTags entries, so no tag is linked through them.
        Assert.Empty(LinkedTo(FindByKey(typeof(Order), order)));
    }

    [Fact]
    public async Task A_history_maps_to_a_dto_with_the_entitys_changes_only()
    {
        var mapper = new MapperConfiguration(configuration => configuration.AddHistory()).CreateMapper();
        var order = new Order { Id = Guid.NewGuid(), Name = "first" };
        var other = new Order { Id = Guid.NewGuid(), Name = "other" };
        var user = Guid.NewGuid().ToString();
        await fixture.Save(shop => shop.AddRange(order, other), user);
        await fixture.Save(shop => shop.Update(order).Entity.Name = "second", user);
        // order already holds the name second, so this save records an update whose values do not
        // change; its DTO below has no entries.
        await fixture.Save(shop => shop.Update(order), user);
        await fixture.Save(shop => shop.Remove(order), user);
        var histories = FindByKey(typeof(Order), order);

        var dtos = histories.Select(history =>
        {
            var dto = mapper.Map<HistoryDto>(history);
            HistoryQueryHelpers.MapEntityEntries(history, dto, "Orders", "Id", order.Id, mapper);
            return dto;
        }).ToList();

        // The user was saved with a sub only, and the DTO shows anonymous for all three names.
        Assert.Equal(new UserDto("anonymous", "anonymous", "anonymous"), dtos[0].User);
        Assert.Equal(histories.Select(h => h.InsertedDate), dtos.Select(dto => dto.Date));
        string Changes(HistoryDto dto) => string.Join(" | ", dto.Entries.Select(entry => entry.Action + ": " +
            string.Join(", ", entry.Changes.Select(change => $"{change.Property} {change.OriginalValue} -> {change.NewValue}"))));
        // Each history yields one line. The insert lists only this order, not the other order
        // saved with it. The unchanged update has no entries, giving an empty line. The delete
        // shows the last values with blank originals.
        Assert.Equal(["Insert: Id  -> " + order.Id + ", Name  -> first", "Update: Name first -> second", "", "Delete: Id  -> " + order.Id + ", Name  -> second"],
            dtos.Select(Changes));
    }

    [Fact]
    public void An_association_entry_maps_to_a_navigation_change_when_added_or_deleted()
    {
        var entryDto = new EntryDto();

        // Added puts the value in NewValue and Deleted puts it in OriginalValue. Modified adds no
        // change, so only two changes remain.
        HistoryQueryHelpers.MapAssociationEntryDto(entryDto, "Tags", HistoryQueryHelpers.ActionAdded, "added");
        HistoryQueryHelpers.MapAssociationEntryDto(entryDto, "Tags", HistoryQueryHelpers.ActionDeleted, "removed");
        HistoryQueryHelpers.MapAssociationEntryDto(entryDto, "Tags", HistoryQueryHelpers.ActionModified, "changed");

        Assert.Equal([
            new EntryChangeDto { Property = "Tags", NewValue = "added", IsNavigationProperty = true },
            new EntryChangeDto { Property = "Tags", OriginalValue = "removed", IsNavigationProperty = true }],
            entryDto.Changes);
    }

    [Fact]
    public async Task The_read_context_refuses_saves_and_tracks_nothing()
    {
        await fixture.Save(shop => shop.Add(new Tag { Id = Guid.NewGuid() }));
        using var scope = fixture.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ReadHistoryDbContext>();

        Assert.NotEmpty(context.Histories.ToList());
        // The query left nothing in the change tracker, and both save paths throw.
        Assert.Empty(context.ChangeTracker.Entries());
        Assert.Throws<InvalidOperationException>(() => context.SaveChanges());
        await Assert.ThrowsAsync<InvalidOperationException>(() => context.SaveChangesAsync());
    }
}
