/*
 * Tests the writing side by reading history rows straight from the history_tests database: each
 * save must add one jsonb row holding its Entity Framework entries and the user. RowsMentioning
 * finds rows whose text contains a given GUID. That GUID is unique per test, so rows from other
 * tests are not picked up.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace dalrimex.History.Tests;

[Collection("History")]
public class RecordingTests(HistoryFixture fixture)
{
    private static List<JsonElement> RowsMentioning(Guid id)
    {
        using var connection = new NpgsqlConnection(HistoryFixture.Server + "history_tests");
        connection.Open();
        // The jsonb column is cast to text both to match the GUID with LIKE and to parse the row
        // as JSON.
        using var command = new NpgsqlCommand("SELECT data::text FROM history.history WHERE data::text LIKE @pattern", connection);
        command.Parameters.AddWithValue("pattern", $"%{id}%");
        using var reader = command.ExecuteReader();
        var rows = new List<JsonElement>();
        while (reader.Read())
            rows.Add(JsonDocument.Parse(reader.GetString(0)).RootElement);
        return rows;
    }

    [Fact]
    public async Task A_save_adds_one_row_with_its_entries_and_the_signed_in_user()
    {
        var order = new Order { Id = Guid.NewGuid(), Name = "first" };
        var userId = Guid.NewGuid();

        await fixture.Save(shop => shop.Add(order), userId.ToString());

        // One save gives exactly one row, with one entry for the added order.
        var data = Assert.Single(RowsMentioning(order.Id));
        var entry = Assert.Single(data.GetProperty("EntityFrameworkEvent").GetProperty("Entries").EnumerateArray());
        Assert.Equal("Insert", entry.GetProperty("Action").GetString());
        Assert.Equal("Orders", entry.GetProperty("Table").GetString());
        Assert.Equal(order.Id, entry.GetProperty("PrimaryKey").GetProperty("Id").GetGuid());
        var user = data.GetProperty("User");
        // The user's Id is the sub claim value, and the names are filled with anonymous.
        Assert.Equal(userId, user.GetProperty("Id").GetGuid());
        Assert.Equal(["anonymous", "anonymous", "anonymous"],
            new[] { "Email", "Firstname", "Lastname" }.Select(name => user.GetProperty(name).GetString()));
    }

    [Fact]
    public async Task The_user_is_null_without_a_context_or_a_sub_claim()
    {
        var withoutContext = new Order { Id = Guid.NewGuid() };
        await fixture.Save(shop => shop.Add(withoutContext));

        var withoutSub = new Order { Id = Guid.NewGuid() };
        // Set directly rather than through Save: a DefaultHttpContext has a User, but with no
        // claims, so there is no sub.
        fixture.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext();
        using (var shop = fixture.NewShop())
        {
            shop.Add(withoutSub);
            await shop.SaveChangesAsync();
        }

        Assert.Equal(JsonValueKind.Null, Assert.Single(RowsMentioning(withoutContext.Id)).GetProperty("User").ValueKind);
        Assert.Equal(JsonValueKind.Null, Assert.Single(RowsMentioning(withoutSub.Id)).GetProperty("User").ValueKind);
    }
}
