using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Config;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

// Persist keys as XML files in the app dirs.
internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _settings;
    private readonly ILogger _logger;

    // If you're curious why global appsettings snapshot, this is DataProtection subsystem,
    // there's limited support for IoC here, docs say: The ASP.NET Core data protection system does not have
    // any dependencies on [...] an IoC Container - so they just opted out.
    public FileXmlRepository(IGlobalAppSettingsSnapshot snapshot, ILoggerFactory factory)
    {
        _settings = snapshot;
        _logger = factory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    /// <summary>
    /// Files that fail to read or decrypt are deleted and skipped, so a changed key or IV drops
    /// every stored key and Data Protection creates new ones.
    /// </summary>
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var filesDir = GetFileSystemDirectory();

        // Also happens when our server just configures for the first time, this is fine, can't be skipped as well.
        if (!filesDir.Exists)
        {
            return [];
        }

        // Only top-level *.xml files are read; subfolders are ignored.
        return filesDir
            .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(GetFileInfoAndDeleteCorruptedFile)
            .Where(fileInfo => fileInfo != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        // The friendly name becomes the file name, so only ASCII letters, digits, '-' and '_'
        // pass, which keeps separators and ".." out of the path. Null, empty or other characters
        // throw below.
        if (!string.IsNullOrEmpty(friendlyName))
        {
            if (friendlyName.All(c =>
                    c is >= 'a' and <= 'z' ||
                    c is >= 'A' and <= 'Z' ||
                    c is >= '0' and <= '9' ||
                    c is '-' or '_'))
            {
                var directory = GetFileSystemDirectory();
                // No-op when the folder exists; needed on the first store because GetAllElements
                // never creates it.
                directory.Create();
                var filePath = Path.Combine(directory.FullName, $"{friendlyName}.xml");
                // A file with the same name is overwritten.
                File.WriteAllBytes(filePath, XmlCipher.EncryptXml(element));
                _logger.LogInformation($"Successfully stored DP element {friendlyName} to filepath {filePath}");
                return;
            }
        }

        throw new InvalidOperationException("Unexpected friendly name for key file: " + friendlyName + ".");
    }

    private XElement? LoadElementFromFile(string filePath)
    {
        try
        {
            var encrypted = File.ReadAllBytes(filePath);
            return XmlCipher.DecryptXml(encrypted);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unable to load DP element for purposes of data protection (friendly name: {Filepath}", filePath);
            // Removed so a bad file is not retried on every read; this also covers read errors,
            // not only decrypt errors.
            File.Delete(filePath);
            return null;
        }
    }

    /// <summary>
    /// Rebuilt on each call from DataDir() plus the fixed storage folder name.
    /// </summary>
    private DirectoryInfo GetFileSystemDirectory()
    {
        var settings = _settings.DataDir();
        return new DirectoryInfo(Path.Combine(settings, GenericData.DataProtectionStorageDir));
    }

    private XElement? GetFileInfoAndDeleteCorruptedFile(FileSystemInfo fileInfo) =>
        LoadElementFromFile(fileInfo.FullName);
}
