/*
 * Runs the real server for tests, in a temporary folder that holds a copy of the settings file
 * plus the data and log folders. The constructor's order matters: cipher keys first, then a free
 * port, then the settings written to the copied file, then the log writer and the controller,
 * which read those settings. The application container is then taken out of the controller by
 * reflection. Client, AddUser and Set act on the running program, and Dispose stops it and removes
 * the folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Server.Shell;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The one collection for tests that start a server or touch the program's static state (cipher
/// keys, log writer, console): [Collection(TestHost.Collection)], TestHost in the constructor.
/// </summary>
[CollectionDefinition(TestHost.Collection)]
public class ServerCollection : ICollectionFixture<TestHost>;

/// <summary>
/// The real program on a free 127.0.0.1 port with its own settings file, data and log folders,
/// and a first administrator with a random password. Stopped on Dispose.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// The name that ServerCollection and each test class's Collection attribute must share.
    /// </summary>
    public const string Collection = "Ciphers";
    public const string AdminName = "admin";
    /// <summary>
    /// Eight random bytes as hex make a 16-character password.
    /// </summary>
    public string AdminPassword { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    public string Dir { get; } = Directory.CreateTempSubdirectory("server-tests").FullName;
    public string Url { get; }
    public GlobalAppSettings Settings { get; }
    public FileLoggerWriter Log { get; }
    public WebHostController Controller { get; }
    /// <summary>The application container.</summary>
    public IServiceProvider Services { get; }
    /// <summary>The web host's services, built by the program's Startup.</summary>
    public IServiceProvider WebServices => ((IHost)typeof(WebHost).GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance)!
        .GetValue(Services.GetRequiredService<IWebHost>())!).Services;

    public TestHost()
    {
        // The key (32 bytes) and IV (16 bytes) are process-wide static state, which is why every
        // test class that uses them shares one collection.
        XmlCipher.SetKey(RandomNumberGenerator.GetBytes(32));
        XmlCipher.SetIv(RandomNumberGenerator.GetBytes(16));
        // Port 0 lets the system pick a free port; the listener is stopped at once so Kestrel can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var path = Path.Combine(Dir, "ServerSettings.json");
        // The settings are copied so that Set writes to this host's own file and not to the one
        // beside the test binaries.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ServerSettings.json"), path);
        Settings = new GlobalAppSettings(path);
        Set(("DataDir", Path.Combine(Dir, "Data")), ("LogsDir", Path.Combine(Dir, "Logs")), ("Url", Url),
            ("FirstAdminUsername", AdminName), ("FirstAdminPassword", AdminPassword),
            ("AppInsightsSampling", new AppInsightsSamplingSettings { Percentage = 0, ExcludedTypes = ["Request"],
                ExcludedCategories = ["Microsoft"], ExcludedMinSeverityLevel = SeverityLevel.Warning }));
        // The snapshot is taken after Set, so LogsDir is the temporary Logs folder.
        Log = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(Log);
        Controller = new WebHostController(Settings, Log, () => TimeSpan.Zero);
        Controller.Start(CancellationToken.None);
        // Reads the controller's private _serviceProvider field by reflection; renaming that field
        // makes GetField return null and this line throw.
        Services = (IServiceProvider)typeof(WebHostController)
            .GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Controller)!;
    }

    /// <summary>Writes global settings to the settings file.</summary>
    public void Set(params (string Key, object Value)[] values)
    {
        // Runs the async calls synchronously; all pairs are written in one commit.
        using var updater = Settings.GetUpdaterForGlobalScopeAsync(default).Result;
        foreach (var (key, value) in values)
            updater.Set(key, value);
        updater.CommitAsync(default).Wait();
    }

    /// <summary>
    /// Builds a new client on each call, which the caller disposes. With the defaults the header
    /// carries base64 of the UTF-8 text "admin:" followed by AdminPassword.
    /// </summary>
    public HttpClient Client(string user = AdminName, string password = null) => new()
    {
        BaseAddress = new Uri(Url),
        DefaultRequestHeaders =
        {
            Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + (password ?? AdminPassword))))
        }
    };

    /// <summary>Stores a local user who is not an administrator.</summary>
    public ServerUser AddUser(string name, string password, string lockSecret = null)
    {
        // UserType "ManicTime" makes the user Local. The key is lower-cased, as
        // ManicTimeUser.UserKey is. ResetPasswordHard returns a copy holding the hash, with a null
        // token and cookie secret.
        var user = ServerUser.CreateNew("ManicTime", name.ToLower(), name, name)
            .ResetPasswordHard(Services.GetRequiredService<PasswordHasher>().HashPassword(password), null, null);
        // Set directly on the copy, since Lock would return yet another copy.
        user.LockSecret = lockSecret;
        // Id is still 0, so SaveAsync adds a new row and returns the user with its Id.
        return Services.GetRequiredService<IUserDatabase>().SaveAsync(user, default).Result;
    }

    public void Dispose()
    {
        // The folder is deleted only after the program has stopped and shut down, because its data
        // and logs are written there.
        Controller.Stop("tests finished");
        Controller.Shutdown();
        Directory.Delete(Dir, true);
    }
}
