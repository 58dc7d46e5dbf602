/*
 * Administration level of a user: none, limited or full.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum UserRole
{
	NotAdministrator,
	LimitedAdministration,
	FullAdministration
}
