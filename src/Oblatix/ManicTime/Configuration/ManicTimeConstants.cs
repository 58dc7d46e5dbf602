namespace Oblatix.ManicTime.Configuration;

public static class ManicTimeConstants
{
	public static class DefaultUserInformation
	{
		/// <summary>
		/// The platform origin of users that have none.
		/// </summary>
		public const string Name = "Local";
	}
}
