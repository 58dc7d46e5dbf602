using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Reads the licence details from a licence name and key; null when the key is refused.
/// </summary>
interface ILicenseDetailsFactory
{
    LicenseDetails? GetLicenseStatus(string currentServerLicenseIdentifier, string licenseKey);
}

/// <summary>
/// NoLicense is the trial: the default status, used when no licence key is applied.
/// </summary>
enum LicenseKind
{
    NoLicense,
    Unrestricted,
}

/// <summary>
/// Stores a licence in the licensing entry of the global client settings, the entry that
/// LicenseStatusProvider reads back with LicenseKey.Parse.
/// </summary>
class LicenseWriter
{
    private readonly GlobalAppSettings appSettings;

    public LicenseWriter(GlobalAppSettings appSettings)
    {
        this.appSettings = appSettings;
    }

    public async Task SetLicenseAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.Get<ClientSettingsDto>("ClientSettings") ?? new ClientSettingsDto();
        clientSettings.Licensing = new ClientSettingsLicensingDto { License = licenseKey.Format() };
        updater.Set("ClientSettings", clientSettings);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

static class LicenseExtensions
{
    extension(LicenseStatusProvider provider)
    {
        public ReportRequest GetLicense() => provider.GetLicenseStatus();

        /// <summary>
        /// True when the status is a trial or a licence that has run out (LicenseKeyResolver sets
        /// IsTrial from the expiry). Without a licence status it is false, the strict side: the
        /// user service then lifts no user's licence lock.
        /// </summary>
        public bool ExceedsSubscriptionLicenseLimit => provider.GetLicenseStatus()?.Options.IsTrial == true;
    }

    extension(LicenseDetails details)
    {
        public int? MaxUsers => details.SeatCount;
    }

    extension(LicenseRecord record)
    {
        /// <summary>
        /// The licence data carried by a key (installation id, expiry and seats, see LicenseKeyResolver).
        /// </summary>
        public string Payload => record.UserName;
    }
}
