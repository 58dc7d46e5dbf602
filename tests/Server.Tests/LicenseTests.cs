/*
 * Tests the licence endpoints of the in-process host and the file-based licence provider. The
 * trial test reaches ResourceData's private static Values dictionary through reflection, adds
 * constants with SetForTest and empties the dictionary afterwards. It also deletes the stored
 * ClientSettings, so the state it changes does not reach the rest of the collection. The admin
 * client makes the allowed calls, and a newly added user shows what a non-administrator gets.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

[Collection(TestHost.Collection)]
public class LicenseTests(TestHost host)
{
    [Fact]
    public async Task Trial_needs_the_licence_constants_an_applied_key_is_stored_but_refused()
    {
        var admin = host.Client();
        // The live dictionary, kept so the finally block can clear whatever SetForTest puts into
        // it.
        var constants = (Dictionary<int, int>)typeof(ResourceData).GetField("Values", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        try
        {
            // No licence is stored yet, and the endpoint answers with an empty body.
            Assert.Equal("", await admin.GetStringAsync("/ui-api/license"));

            (await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
            // Trial is chosen but no constants are set, so reading the licence fails with 500, and
            // the error body contains no quantity.
            var failed = await admin.GetAsync("/ui-api/license");
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.DoesNotContain("quantity", await failed.Content.ReadAsStringAsync());

            // After these two calls the test expects the value 7 to come back as the trial
            // Quantity, with a null LicenseKey.
            ResourceData.SetForTest(0, 0);
            ResourceData.SetForTest(6, 7);
            var trial = (await admin.GetFromJsonAsync<LicenseViewModel>("/ui-api/license"))!;
            Assert.Equal(("trial", 7, null), (trial.LicenseType, trial.Quantity, trial.LicenseKey));

            // An unknown licenseType is not applied, and the status stays trial.
            await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "other", licenseName = "Acme", licenseKey = "ABCD" });
            Assert.Contains("\"trial\"", await admin.GetStringAsync("/ui-api/license"));

            // The padded name is trimmed and joined to the key with '/', so name " N " and key "K"
            // would be stored as "N/K".
            await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = " Acme ", licenseKey = "ABCD" });
            var stored = host.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetClientSettings().DeserializeGlobal();
            Assert.Equal("Acme/ABCD", stored.Licensing.License);
            // The key is stored but refused, so the endpoint falls back to the empty body.
            Assert.Equal("", await admin.GetStringAsync("/ui-api/license"));
        }
        finally
        {
            // Empties the whole dictionary, not only the two entries added above.
            constants.Clear();
            using var updater = await host.Settings.GetUpdaterForGlobalScopeAsync(default);
            // Removing ClientSettings drops the stored licence, so later tests start without one.
            updater.Delete("ClientSettings");
            await updater.CommitAsync(default);
        }
    }

    [Fact]
    public async Task Check_refuses_every_key_and_a_non_administrator_gets_nulls_and_403()
    {
        var admin = host.Client();
        // With or without query values, the check reports "Invalid".
        Assert.Equal("Invalid", (await admin.GetFromJsonAsync<LicenseCheckResult>("/ui-api/license/check?licenseName=Acme&licenseKey=ABCD-EFGH"))!.ErrorMessage);
        Assert.Equal("Invalid", (await admin.GetFromJsonAsync<LicenseCheckResult>("/ui-api/license/check"))!.ErrorMessage);

        // The user is added as "LicenceReader" and signs in below as "licencereader", so the test
        // relies on sign-in matching the name without regard to case.
        host.AddUser("LicenceReader", "pw");
        var user = host.Client("licencereader", "pw");
        var result = (await user.GetFromJsonAsync<LicenseCheckResult>("/ui-api/license/check?licenseName=Acme&licenseKey=ABCD"))!;
        // A non-administrator gets no error, only a result whose three fields are all null, while
        // the POST below is refused with 403.
        Assert.Equal((null, null, null), (result.ErrorMessage, result.FreeUpgradeExpirationDate, result.Quantity));
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).StatusCode);
    }

    [Fact]
    public void Licence_file_is_saved_refused_and_deleted_and_a_refused_key_saves_nothing()
    {
        var provider = new FileLicenseProvider(NullLoggerFactory.Instance);
        var type = typeof(LicenseTests);
        // The provider's file sits next to the test assembly and is named after the type's full
        // name.
        var file = Path.Combine(Path.GetDirectoryName(type.Assembly.Location)!, type.FullName!);

        // Loading with no file present returns null and creates no file.
        Assert.Null(provider.LoadLicense(type, "ABCD-EFGH"));
        Assert.False(File.Exists(file));

        provider.SaveLicense(type, new LicenseRecord("ABCD-EFGH", 5, "owner"));
        Assert.Equal("ABCD-EFGH", File.ReadAllText(file).Trim());
        // Once the key is saved to the file, GetLicense still throws LicenseException for it.
        Assert.Throws<LicenseException>(() => provider.GetLicense(LicenseManager.CurrentContext, type, null, true));

        provider.DeleteLicense(type);
        Assert.False(File.Exists(file));
    }
}
