namespace Oblatix.ManicTime.Server.Config;

public static class GenericData
{
    /// <summary>
    /// Folder under the data folder holding the data-protection key files.
    /// </summary>
    public const string DataProtectionStorageDir = "DataProtectionKeys";
}
