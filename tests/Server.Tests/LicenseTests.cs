using System.ComponentModel;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Server.Tests;

public class LicenseTests
{
    [Fact]
    public void Licence_file_is_saved_refused_and_deleted_and_a_refused_key_saves_nothing()
    {
        var provider = new FileLicenseProvider(NullLoggerFactory.Instance);
        var type = typeof(LicenseTests);
        var file = Path.Combine(Path.GetDirectoryName(type.Assembly.Location)!, type.FullName!);

        Assert.Null(provider.LoadLicense(type, "ABCD-EFGH"));
        Assert.False(File.Exists(file));

        provider.SaveLicense(type, new LicenseRecord("ABCD-EFGH", 5, "owner"));
        Assert.Equal("ABCD-EFGH", File.ReadAllText(file).Trim());
        Assert.Throws<LicenseException>(() => provider.GetLicense(LicenseManager.CurrentContext, type, null, true));

        provider.DeleteLicense(type);
        Assert.False(File.Exists(file));
    }
}
