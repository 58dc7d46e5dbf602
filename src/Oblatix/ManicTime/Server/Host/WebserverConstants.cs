namespace Oblatix.ManicTime.Server.Host;

public static class WebserverConstants
{
	/// <summary>The first user stored is the first administrator.</summary>
	public const int FirstAdminId = 1;
}
