/*
 * Tests timeline services through a child lifetime scope of the host's Autofac container, writing
 * rows with a fresh DatabaseContext from the registered factory. It covers merging a tag timeline
 * into the server tag timeline, the error text that names a timeline, the per-key update lock, and
 * how a search item takes its title, colour and duration from an activity.
 */
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

[Collection(TestHost.Collection)]
public class TimelinesTests(TestHost host)
{
    /// <summary>
    /// The device name is "PC-" plus the key, so the error-message test can predict it.
    /// </summary>
    static Timeline NewTimeline(string key, int owner, string schema) => new()
    {
        TimelineKey = key, OwnerId = owner, CreatedByUserId = owner,
        Schema = new() { Type = new() { Name = schema } }, Environment = new() { DeviceDisplayName = "PC-" + key }
    };

    /// <summary>
    /// Each tag segment lasts one hour on a fixed day and belongs to user 901. An hour of 23 would
    /// make EndTime throw, because hour 24 is out of range for DateTime.
    /// </summary>
    static TimelineSegmentEntity Tag(string key, int hour, string tags) => new()
    {
        IUserId = 901, TimelineKey = key, Tags = tags,
        StartTime = new DateTime(2026, 1, 1, hour, 0, 0), EndTime = new DateTime(2026, 1, 1, hour + 1, 0, 0)
    };

    static async Task SaveAsync(ILifetimeScope scope, Timeline[] timelines, params TimelineSegmentEntity[] tags)
    {
        // Each call opens a new context from the factory and disposes of it once the rows are
        // saved.
        await using DatabaseContext db = scope.Resolve<Func<DatabaseContext>>()();
        db.Timelines.AddRange(timelines);
        db.TimelineSegments.AddRange(tags);
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Merge_ImportsTagsOverridingOverlapsThenDeletesSource_AndRefusesWhatItMust()
    {
        using ILifetimeScope scope = host.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
        // src has tag "a" at 9:00. The server tag timeline srv has "old" at 9:00 and "kept" at
        // 12:00. "other" belongs to user 902.
        await SaveAsync(scope,
            [NewTimeline("src", 901, "Tags"), NewTimeline("srv", 901, ServerTagTimelineService.SchemaName), NewTimeline("other", 902, "Tags")],
            Tag("src", 9, "a"), Tag("srv", 9, "old"), Tag("srv", 12, "kept"));
        var service = scope.Resolve<MyTimelinesControllerService>();

        // With no token set, the merge is refused before any lookup.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MergeTimelineIntoServerTagTimelineAsync("src", default));
        scope.Resolve<IAuthorizationTokenAccessor>().Token = new AuthorizationToken(Operation.EditTimelines);
        // Once EditTimelines is granted, an unknown key, another user's timeline and the server
        // tag timeline itself are each refused.
        await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("none", default));
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("other", default));
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("srv", default));

        // The merge copies "a" over the overlapping "old" at 9:00, leaves "kept" at 12:00 and
        // deletes src.
        await service.MergeTimelineIntoServerTagTimelineAsync("src", default);

        var timelines = scope.Resolve<ITimelineService>();
        Assert.Null(await timelines.GetTimelineAsync("src", default));
        Assert.NotNull(await timelines.GetTimelineAsync("srv", default));
        await using DatabaseContext db = scope.Resolve<Func<DatabaseContext>>()();
        // Segments sorted by start time give "srv:a" at 9:00, then "srv:kept" at 12:00, so "old"
        // is gone and none are left under src.
        Assert.Equal(["srv:a", "srv:kept"],
            db.TimelineSegments.Where(s => s.IUserId == 901).OrderBy(s => s.StartTime).Select(s => s.TimelineKey + ":" + s.Tags).ToArray());
    }

    [Fact]
    public async Task TimelineErrorMessage_NamesTimelineOwnerDeviceAndSchema_OrFallsBackToKey()
    {
        using ILifetimeScope scope = host.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
        await SaveAsync(scope, [NewTimeline("k", WebserverConstants.FirstAdminId, "Apps")]);
        ServerUser owner = (await scope.Resolve<IUserDatabase>().GetUsersAsync(default, WebserverConstants.FirstAdminId)).Single();
        var helper = scope.Resolve<ErrorHelper>();
        var ex = new InvalidOperationException("boom");

        // The message lists the key, the owner's display name, the device and the schema, then the
        // exception text. For an unknown key only the key is given.
        Assert.Equal($"Error on timeline k, {owner.DisplayName}, PC-k, Apps. {ex}",
            await helper.CreateTimelineErrorMessageAsync(ex, "k", default));
        Assert.Equal($"Error on timeline missing. {ex}",
            await helper.CreateTimelineErrorMessageAsync(ex, "missing", default));
    }

    [Fact]
    public async Task TimelineLock_GivesUpAfterTimeout_PerKey()
    {
        var locks = new TimelineLockService();
        // "a" is held here. A second request for "a" times out after 50 ms, while "b" is locked at
        // once even with a zero timeout.
        IDisposable held = await locks.LockTimelineForUpdateAsync("a", TimeSpan.FromSeconds(1), default);
        await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("a", TimeSpan.FromMilliseconds(50), default));
        (await locks.LockTimelineForUpdateAsync("b", TimeSpan.Zero, default)).Dispose();
        // Once the first hold is released, "a" can be taken again with a zero timeout.
        held.Dispose();
        (await locks.LockTimelineForUpdateAsync("a", TimeSpan.Zero, default)).Dispose();
    }

    /// <summary>
    /// Every activity lasts 10:00 to 10:30, which is why the item's Duration is 1800 seconds.
    /// </summary>
    static ActivityReportActivity Activity(string name, int? groupListId, ActivityGroup group, ActivityGroupList list = null) => new()
    {
        ActivityId = 1, Timeline = new() { EnvironmentId = "env", TimelineKey = "t" }, Name = name,
        GroupListId = groupListId, Group = group, GroupList = list,
        StartTime = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero),
        EndTime = new DateTimeOffset(2026, 1, 1, 10, 30, 0, TimeSpan.Zero)
    };

    [Fact]
    public void SearchActivityItem_TitleColourAndDuration()
    {
        var group = new ActivityGroup { Name = "Editor", Key = "g", Color = "#111" };
        var list = new ActivityGroupList
        {
            Key = "l",
            Groups = [new() { Color = "#skip", SkipColor = true }, new() { Color = null }, new() { Color = "#333" }]
        };

        // With no group list, the title is the name, the colour and icon hash are the group's
        // colour, and the colour key is the group's key.
        var fromName = SearchResponseActivityItem.Create(Activity("doc.txt", null, group), null);
        Assert.Equal(("doc.txt", "#111", "#111", 1800d, "g"),
            (fromName.Title, fromName.Color, fromName.IconHash, fromName.Duration, fromName.ColorGroupKey));
        // An empty name falls back to the group's name.
        Assert.Equal("Editor", SearchResponseActivityItem.Create(Activity("", null, group), null).Title);

        // With a group list, " a,b ," is split, trimmed and stripped of empty parts to give "a,
        // b". The colour "#333" comes from the first group that neither skips its colour nor has
        // none, and the key is the list's.
        var tagged = SearchResponseActivityItem.Create(Activity(" a,b ,", 5, null, list), null);
        Assert.Equal(("a, b", "#333", "l"), (tagged.Title, tagged.Color, tagged.ColorGroupKey));
        // Once set, the list's own colour is taken instead of any group's.
        list.Color = "#222";
        Assert.Equal("#222", SearchResponseActivityItem.Create(Activity("a", 5, null, list), null).Color);
    }
}
