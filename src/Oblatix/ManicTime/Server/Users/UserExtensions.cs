namespace Oblatix.ManicTime.Server.Users;

public static class StringExtensions
{
	/// <summary>
	/// Marks a placeholder e-mail address, which is never taken as a user's address.
	/// </summary>
	public static string PlaceholderEmailDomain = "@localhost";
}

public static class DateTimeOffsetExtensions
{
	public static bool IsInFuture(this DateTimeOffset value, TimeProvider timeProvider) => value > timeProvider.GetUtcNow();
}
