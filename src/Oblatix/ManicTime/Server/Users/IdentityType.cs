namespace Oblatix.ManicTime.Server.Users;

/// <summary>How a user proves who they are.</summary>
public enum IdentityType
{
	Undefined,
	SystemUser
}
