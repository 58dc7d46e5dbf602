/*
 * Tests the host's life cycle, sign-in rules, storage of data-protection keys and the building of
 * API links. The first test builds its own TestHost so that stopping it leaves the shared host
 * running. Static state it changes, such as Console.Out and ApplicationLog, is restored in its
 * finally block.
 */
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Config;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Xunit;

namespace Server.Tests;

[Collection(TestHost.Collection)]
public class HostTests(TestHost host)
{
    [Fact]
    public async Task Start_answers_on_its_url_with_folders_and_stop_writes_the_stopped_line()
    {
        var console = new StringWriter();
        var output = Console.Out;
        Console.SetOut(console);
        var own = new TestHost();
        try
        {
            Assert.True(Directory.Exists(Path.Combine(own.Dir, "Data")));
            Assert.True(Directory.Exists(Path.Combine(own.Dir, "Logs")));
            // An unknown path gets 404, which shows that Kestrel is answering on the host's URL.
            Assert.Equal(HttpStatusCode.NotFound, (await own.Client().GetAsync("/none")).StatusCode);
            own.Controller.Stop("stop test");
            // The stopped line goes to the console, while the reason given to Stop is written to
            // Server.log.
            Assert.Contains(" stopped.", console.ToString());
            Assert.Contains("Stopping server (stop test)", File.ReadAllText(Path.Combine(own.Dir, "Logs", "Server.log")));
            // Once stopped, the port refuses connections, so the request fails instead of
            // returning a status code.
            await Assert.ThrowsAsync<HttpRequestException>(() => own.Client().GetAsync("/none"));
        }
        finally
        {
            own.Dispose();
            Console.SetOut(output);
            // Starting the separate host re-initialized the static ApplicationLog, so the shared
            // host's log is set again.
            ApplicationLog.Initialize(host.Log);
        }
    }

    [Fact]
    public async Task Sign_in_is_required_and_only_an_administrator_passes_the_operation_checks()
    {
        host.AddUser("Member", "pw1");
        host.AddUser("Locked", "pw2", "secret");
        // Without credentials, with a wrong password and for a locked account the answer is 401. A
        // signed-in member who is not an administrator gets 403. User names are matched regardless
        // of case.
        Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient().GetAsync(host.Url + "/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client(password: "wrong").GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client("locked", "pw2").GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("member", "pw1").GetAsync("/ui-api/setup")).StatusCode);
        Assert.True((await host.Client("ADMIN").GetAsync("/ui-api/setup")).IsSuccessStatusCode);
    }

    [Fact]
    public void Data_protection_keys_are_stored_encrypted_and_an_unreadable_key_file_is_dropped()
    {
        var dir = Path.Combine(host.Dir, "Data", GenericData.DataProtectionStorageDir);
        var keyFile = Assert.Single(Directory.GetFiles(dir, "*.xml"));
        // The key file has no plain key element, so keys are stored encrypted.
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));

        // Other tests may re-key the cipher: the stored element is read back with the current key.
        XmlCipher.SetKey(RandomNumberGenerator.GetBytes(32));
        var repository = host.Services.GetRequiredService<FileXmlRepository>();
        repository.StoreElement(new XElement("stored"), "stored");
        File.WriteAllText(Path.Combine(dir, "broken.xml"), "not a key");
        // Read back under the new key, only the element stored with it is returned, and the
        // unreadable file has been deleted from the folder.
        Assert.Equal("stored", Assert.Single(repository.GetAllElements()).Name.LocalName);
        Assert.False(File.Exists(Path.Combine(dir, "broken.xml")));
    }

    [Fact]
    public void Uris_builds_absolute_api_links_with_parameters()
    {
        // Links take their scheme, host and port from the current request.
        var context = new DefaultHttpContext { Request = { Scheme = "https", Host = new HostString("example.org:8443") } };
        var uris = new Uris(new UrlHelper(new HttpContextAccessor { HttpContext = context }));

        Assert.Equal("https://example.org:8443/api/timelines/t1", uris.Timeline("t1"));
        Assert.Equal("https://example.org:8443/api/screenshots/e1/list?updatedAfterTimestamp=5",
            uris.ListScreenshotsUpdates("e1", "5"));
        Assert.Equal("https://example.org:8443/api/timelines/t1/activities?fromTime=2024-03-05T00:00:00&toTime=2024-03-06T00:00:00&updatedAfterTimestamp=42",
            uris.TimelineUpdatedActivities("t1", new DateTime(2024, 3, 5), new DateTime(2024, 3, 6), new RandomSequence(42)));
        // A null sequence leaves out the whole query string, dates included.
        Assert.Equal("https://example.org:8443/api/timelines/t1/activities",
            uris.TimelineUpdatedActivities("t1", new DateTime(2024, 3, 5), new DateTime(2024, 3, 6), null));
    }
}
