/*
 * Tests the admin UI's screenshot and setup endpoints against the shared test host. Tests in the
 * same xUnit collection do not run in parallel, but they share the host's settings and users. For
 * that reason every setting a test changes is put back in a finally block.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Xunit;

namespace Server.Tests;

[Collection(TestHost.Collection)]
public class AdminSettingsTests(TestHost host)
{
    private async Task<JObject> GetScreenshots(HttpClient client) =>
        JObject.Parse(await client.GetStringAsync("/ui-api/screenshotsSettings"));

    [Fact]
    public async Task Screenshot_settings_save_and_read_and_switching_off_keeps_the_folder()
    {
        var client = host.Client();
        (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=7", null)).EnsureSuccessStatusCode();
        var on = await GetScreenshots(client);
        // Reading the settings back uses other names: enabled, keepDays and dir.
        Assert.Equal((true, 7, "/shots"), ((bool)on["enabled"], (int?)on["keepDays"], (string)on["dir"]));

        (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        var off = await GetScreenshots(client);
        // Switching screenshots off keeps the saved folder.
        Assert.Equal((false, "/shots"), ((bool)off["enabled"], (string)off["dir"]));

        // Under OpenIdConnect, the reply reports screenshots as off with no folder or day limit.
        host.Set(("AuthenticationType", "OpenIdConnect"));
        try
        {
            (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/other&isPathDefault=false", null)).EnsureSuccessStatusCode();
            var hidden = await GetScreenshots(client);
            Assert.Equal((false, null, null), ((bool)hidden["enabled"], (string)hidden["dir"], (int?)hidden["keepDays"]));
        }
        finally
        {
            host.Set(("AuthenticationType", "ManicTime"));
        }
        // Once the type is restored, the folder is still the one saved before, so the post made
        // under OpenIdConnect did not replace it.
        Assert.Equal("/shots", (string)(await GetScreenshots(client))["dir"]);
    }

    [Fact]
    public async Task Setup_checks_local_users_and_posts_the_tracker_settings_file()
    {
        var client = host.Client();
        Assert.True((await client.GetAsync("/ui-api/setup")).IsSuccessStatusCode);
        host.AddUser("Worker", "pw");
        host.AddUser("Away", "pw", "lock");
        // User names are checked regardless of case: worker matches Worker, and AWAY finds the
        // locked Away. An empty name counts as invalid.
        foreach (var (name, status) in new[] { ("worker", ClientValidStatus.Valid), ("nobody", ClientValidStatus.Invalid), ("", ClientValidStatus.Invalid), ("AWAY", ClientValidStatus.Locked) })
            Assert.Equal(((int)status).ToString(), await client.GetStringAsync("/ui-api/setup/checkUser?updateClientPassword=false&clientUsername=" + name));

        var response = await client.PostAsync("/ui-api/setup", null);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString());
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        // The generated file carries the host's own URL and an _override value of forbid.
        Assert.Equal((host.Url, "forbid"), ((string)file["server"]["url"], (string)file["_override"]));

        using (var updater = await host.Settings.GetUpdaterForGlobalScopeAsync(default))
        {
            // A stored DeploymentContent setting takes the place of the generated file's server
            // URL; the finally block deletes it so later tests see the default.
            updater.Set("DeploymentContent", new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "http://tracker" } });
            await updater.CommitAsync(default);
        }
        try
        {
            Assert.Equal("http://tracker", (string)JObject.Parse(await client.GetStringAsync("/ui-api/setup"))["server"]["url"]);
        }
        finally
        {
            using var updater = await host.Settings.GetUpdaterForGlobalScopeAsync(default);
            updater.Delete("DeploymentContent");
            await updater.CommitAsync(default);
        }
    }
}
