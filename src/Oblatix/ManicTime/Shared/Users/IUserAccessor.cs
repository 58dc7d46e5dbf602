/*
 * A plain get-set holder whose User stays null until something assigns it.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The current request's user.</summary>
public interface IUserAccessor
{
	ServerUser User { get; set; }
}

public class UserAccessor : IUserAccessor
{
	public ServerUser User { get; set; }
}
