namespace Oblatix.ManicTime.Server.Host;

/// <summary>
/// Log categories of the web server.
/// </summary>
public static class WebserverCategories
{
	public const string Api = "Api";
}
