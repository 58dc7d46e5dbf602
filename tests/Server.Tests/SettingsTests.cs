/*
 * Runs GlobalAppSettings on a temporary JSON file. Global changes stay out of snapshots until
 * committed, user-scope values stay apart from the global root keys, and a second instance on the
 * same file reads back committed data with the existing keys and their order kept.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Committed_changes_are_read_back_after_reload_and_user_scope_stays_apart()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(path, """{"AuthenticationType":"ManicTime","Keep":1}""");
        var settings = new GlobalAppSettings(path);
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Set("Global", "g");
            // Before CommitAsync the snapshot does not show the new value.
            Assert.Null(settings.GetSnapshot().Get<string>("Global"));
            await updater.CommitAsync(CancellationToken.None);
        }
        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(5)]))
        {
            updater.Set("Theme", "dark");
            // An updater for the user scope can still read global values.
            Assert.Equal("g", updater.Get<string>("Global"));
            await updater.CommitAsync(CancellationToken.None);
        }

        var reloaded = new GlobalAppSettings(path);
        Assert.Equal("g", reloaded.GetSnapshot().Get<string>("Global"));
        Assert.Equal(1, reloaded.GetSnapshot().Get<int>("Keep"));
        // The user-scope key does not appear among the global keys.
        Assert.Null(reloaded.GetSnapshot().Get<string>("Theme"));
        // A scope built by hand as ("User", "5") reaches the same values that
        // SettingsScopes.User(5) wrote.
        using (var user = await reloaded.GetUpdaterAsync([new SettingsScope("User", "5")]))
        {
            Assert.Equal(["Theme"], user.GetAllRootKeys());
            user.Delete("Theme");
            await user.CommitAsync(CancellationToken.None);
        }
        using (var global = await reloaded.GetUpdaterAsync(CancellationToken.None))
            Assert.Equal(["AuthenticationType", "Keep", "Global"], global.GetAllRootKeys());
        File.Delete(path);
    }
}
