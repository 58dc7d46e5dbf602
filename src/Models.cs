/*
 * Reads the licence string from the global client settings, turns it into a LicenseKey, and asks
 * the details factory for its status, wrapping key and details in a ReportRequest. LicenseKey
 * keeps its text form as "key/owner", with "*" meaning no licence, so Format and Parse convert
 * between the two.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Licensing;

using Oblatix.ManicTime.Server.ClientSettings.Dto;

record LicenseDetails(bool IsTrial, DateOnly? ExpiryDate, int? SeatCount, string Edition);

record LicenseKey(LicenseKind Kind, string Key, string Owner)
{
    /// <summary>
    /// Key and Owner are trimmed on construction, and a null value stays null.
    /// </summary>
    public string Key { get; } = Key?.Trim();

    public string Owner { get; } = Owner?.Trim();

    public static readonly LicenseKey Empty = new LicenseKey(LicenseKind.NoLicense, null, null);

    public static LicenseKey Create(string key, string owner)
    {
        return new LicenseKey(LicenseKind.Unrestricted, key, owner);
    }
        
    /// <summary>
    /// Format returns an empty string for an unrestricted key missing either part, and Parse maps
    /// empty text back to null rather than to a key.
    /// </summary>
    public string Format()
    {
        if (Kind == LicenseKind.NoLicense)
            return "*";

        if (Kind == LicenseKind.Unrestricted && !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Owner))
            return Key + "/" + Owner;

        return string.Empty;
    }

    public static LicenseKey Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (value == "*")
            return new LicenseKey(LicenseKind.NoLicense, null, null);

        // For "K1/Team" the parts are "K1" and "Team"; anything after a second slash is ignored.
        var tokens = value.Split("/", StringSplitOptions.None);
        return new LicenseKey(LicenseKind.Unrestricted, tokens[0], tokens[1]);
    }
}

class LicenseStatusProvider
{
    private readonly GlobalAppSettings appSettings;
    private readonly ILicenseDetailsFactory parser;

    public LicenseStatusProvider(GlobalAppSettings appSettings, ILicenseDetailsFactory parser)
    {
        this.appSettings = appSettings;
        this.parser = parser;
    }

    /// <summary>
    /// Gives null when no licence is set or the factory returns no details, and
    /// ReportRequest.Default when the stored value is "*".
    /// </summary>
    public ReportRequest GetLicenseStatus()
    {
        var clientSettings = appSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();

        ClientSettingsLicensingDto licensingInfo = clientSettings?.Licensing;

        var licenseKey = LicenseKey.Parse(licensingInfo?.License);

        if (licenseKey == null)
            return null;
        if (licenseKey.Kind == LicenseKind.NoLicense)
            return ReportRequest.Default;

        var details = parser.GetLicenseStatus(licenseKey.Key, licenseKey.Owner);
        if (details == null)
            return null;

        return new ReportRequest(licenseKey, details);
    }
}
