namespace Oblatix.ManicTime.Server.Configuration;

public static class SystemSettings
{
	/// <summary>
	/// True on a Windows machine that belongs to a domain.
	/// </summary>
	public static bool IsActiveDirectory() =>
		OperatingSystem.IsWindows() && !string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
}
