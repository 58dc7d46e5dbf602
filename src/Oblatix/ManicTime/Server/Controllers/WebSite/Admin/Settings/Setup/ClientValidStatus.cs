namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>The answer to checking the account a client signs in with.</summary>
public enum ClientValidStatus
{
	Invalid,
	Valid,
	Locked
}
