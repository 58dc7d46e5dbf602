namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The settings file handed to tracking clients at deployment.</summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    /// <summary>Tells the client whether its own settings may override these.</summary>
    public string _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string Url { get; set; }
    public string Password { get; set; }
}

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string License { get; set; }
}
