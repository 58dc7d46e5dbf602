using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;
using Oblatix.ManicTime.Server.Security;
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
            Assert.Null(settings.GetSnapshot().Get<string>("Global"));
            await updater.CommitAsync(CancellationToken.None);
        }
        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(5)]))
        {
            updater.Set("Theme", "dark");
            Assert.Equal("g", updater.Get<string>("Global"));
            await updater.CommitAsync(CancellationToken.None);
        }

        var reloaded = new GlobalAppSettings(path);
        Assert.Equal("g", reloaded.GetSnapshot().Get<string>("Global"));
        Assert.Equal(1, reloaded.GetSnapshot().Get<int>("Keep"));
        Assert.Null(reloaded.GetSnapshot().Get<string>("Theme"));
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

    [Fact]
    public async Task Screenshots_settings_need_the_operation_and_disabling_keeps_folder_and_days()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(path, """{"AuthenticationType":"ManicTime"}""");
        var settings = new GlobalAppSettings(path);
        var accessor = new AuthorizationTokenAccessor();
        var controller = new ScreenshotsSettingsController(accessor, settings.GetSnapshot(), settings);

        Assert.Throws<UnauthorizedAccessException>(() => controller.GetScreenshotsSettings(default));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => controller.SaveScreenshotsSettings(true, "/s", false, 3));

        accessor.Token = new AuthorizationToken(Operation.EditScreenshotsSettings);
        Assert.False(controller.GetScreenshotsSettings(default).Enabled);
        await controller.SaveScreenshotsSettings(true, "/s", false, 3);
        await controller.SaveScreenshotsSettings(false, null, true, null);

        var read = new GlobalAppSettings(path).GetSnapshot().GetScreenshotsSettings();
        Assert.False(read.Enabled);
        Assert.Equal("/s", read.Dir);
        Assert.Equal(3, read.KeepDays);
        File.Delete(path);
    }
}
