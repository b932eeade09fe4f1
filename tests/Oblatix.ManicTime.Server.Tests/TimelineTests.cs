/*
 * Tests the merge of a user's tags timeline into that owner's server tag timeline through the
 * mytimelines API. Start seeds user 1, "ann", with the timelines directly through DbConnections.
 * Merge posts as a chosen user, and Get reads the result back through ITimelineService in a new
 * scope. The cases cover the list's merge flag, tag import and deletion of the source, 404 and 400
 * outcomes, lock contention and refusal of non-administrators.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Tests;

public class TimelineTests
{
    /// <summary>
    /// Shared appears in both seeded timelines, while Other exists only in "tags", so a merge has
    /// exactly one tag to import.
    /// </summary>
    private static readonly Tag Shared = new("Shared", new DateTime(2025, 1, 1, 9, 0, 0), new DateTime(2025, 1, 1, 10, 0, 0));
    private static readonly Tag Other = new("Other", new DateTime(2025, 1, 2, 9, 0, 0), new DateTime(2025, 1, 2, 10, 0, 0));

    /// <summary>Owner 1: server tag timeline "server" (one tag), tags timeline "tags" (that tag and another).</summary>
    private static ServerFactory Start(bool serverTagTimeline = true)
    {
        var factory = new ServerFactory();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbConnections>();
        // The seeding runs synchronously with Wait because Start is not async.
        scope.ServiceProvider.GetRequiredService<IUserDatabase>().SaveAsync(new ServerUser { UserId = 1, Username = "ann" }, default).Wait();
        if (serverTagTimeline)
            Save(db, "server", "ServerTags", Shared);
        Save(db, "tags", "Tags", Shared, Other);
        return factory;
    }

    /// <summary>
    /// The schema name ("ServerTags" or "Tags") decides whether a timeline is a server tag timeline
    /// or a merge source. Every timeline is owned by user 1.
    /// </summary>
    private static void Save(DbConnections db, string key, string schema, params Tag[] tags) =>
        db.SaveAsync("Timelines", key, new Timeline { TimelineKey = key, OwnerId = 1, Schema = new(new(schema)), Tags = [.. tags] }).Wait();

    private static Timeline? Get(ServerFactory factory, string key) =>
        factory.Services.CreateScope().ServiceProvider.GetRequiredService<ITimelineService>().GetTimelineAsync(key).Result;

    private static Task<HttpResponseMessage> Merge(ServerFactory factory, string key, string user = "admin") =>
        factory.Client(user).PostAsync($"/ui-api/mytimelines/{key}/merge", null);

    [Fact]
    public async Task List_offers_merge_and_merge_imports_missing_tags_then_deletes_the_source()
    {
        using var factory = Start();
        var rows = JArray.Parse(await factory.Client().GetStringAsync("/ui-api/mytimelines"));
        // The server tag timeline cannot be merged, while "tags" can.
        Assert.Equal(["ann:server:False", "ann:tags:True"], rows.Select(r => $"{r["username"]}:{r["timelineKey"]}:{r["canMerge"]}"));

        Assert.Equal(HttpStatusCode.OK, (await Merge(factory, "tags")).StatusCode);
        // After the merge the target holds Shared once and Other, and the source "tags" is
        // deleted.
        Assert.Equal([Shared, Other], Get(factory, "server")!.Tags);
        Assert.Null(Get(factory, "tags"));
    }

    [Fact]
    public async Task Unknown_key_is_404_and_merging_into_itself_or_without_target_is_400()
    {
        using (var factory = Start())
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Merge(factory, "missing")).StatusCode);
            // Merging the server timeline into itself gives 400 and leaves it in place.
            Assert.Equal(HttpStatusCode.BadRequest, (await Merge(factory, "server")).StatusCode);
            Assert.NotNull(Get(factory, "server"));
        }

        using var noTarget = Start(serverTagTimeline: false);
        // When the owner has no server tag timeline to merge into, the result is 400 and the
        // source is kept.
        Assert.Equal(HttpStatusCode.BadRequest, (await Merge(noTarget, "tags")).StatusCode);
        Assert.NotNull(Get(noTarget, "tags"));
    }

    [Fact]
    public async Task Merge_holds_the_source_and_stops_when_the_target_stays_locked_and_keeps_the_source()
    {
        using var factory = Start();
        var locks = factory.Services.GetRequiredService<TimelineLockService>();
        // Holds the target's lock from the shared TimelineLockService, so the merge cannot take
        // it.
        using (await locks.LockTimelineForUpdateAsync("server", TimeSpan.Zero, CancellationToken.None))
        {
            var merge = Merge(factory, "tags");
            // The one-second pause gives the merge time to lock its source. A zero-timeout lock on
            // "tags" then throws TimeoutException.
            await Task.Delay(1000);
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("tags", TimeSpan.Zero, CancellationToken.None));
            // The merge gives up waiting for the target. TimeoutException is not one of the
            // exceptions the middleware maps, so the result is 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await merge).StatusCode);
        }
        // Neither timeline has changed: the source keeps both tags and the target keeps only
        // Shared.
        Assert.Equal([Shared, Other], Get(factory, "tags")!.Tags);
        Assert.Equal([Shared], Get(factory, "server")!.Tags);
    }

    [Fact]
    public async Task Non_administrator_is_refused()
    {
        using var factory = Start();
        // A non-administrator gets 403 both for the merge and for the list, and the source
        // timeline stays.
        Assert.Equal(HttpStatusCode.Forbidden, (await Merge(factory, "tags", "someone")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await factory.Client("someone").GetAsync("/ui-api/mytimelines")).StatusCode);
        Assert.NotNull(Get(factory, "tags"));
    }
}
