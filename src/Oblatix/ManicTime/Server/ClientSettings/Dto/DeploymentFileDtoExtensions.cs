namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public static class DeploymentFileDtoExtensions
{
	/// <summary>
	/// Throws when the deployment holds no server password, unless a missing one is allowed (the
	/// setup page shows the content even before a password is saved).
	/// </summary>
	public static void AssertServerPasswordNotNull(this DeploymentFileDto content, bool allowMissing)
	{
		if (!allowMissing && content?.Server?.Password == null)
			throw new InvalidOperationException("The deployment settings hold no server password.");
	}
}
