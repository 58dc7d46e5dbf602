/*
 * Adds the user-related tables, from teams and roles to leaves, notifications and tenancy scopes,
 * to the shared database context, which finds each set through its property.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.EntityFramework;

public partial class DatabaseContext
{
	/// <summary>
	/// Entity Framework fills each of these settable DbSet properties when the context is created,
	/// so none of them is assigned in code.
	/// </summary>
	public DbSet<Team> Teams { get; set; }
	public DbSet<TeamMember> TeamMembers { get; set; }
	public DbSet<ServerRole> ServerRoles { get; set; }
	public DbSet<ServerRoleMember> ServerRoleMembers { get; set; }
	public DbSet<Leave> Leaves { get; set; }
	public DbSet<LeaveType> LeaveTypes { get; set; }
	public DbSet<AnnualLeave> AnnualLeaves { get; set; }
	public DbSet<TagCombinationList> TagCombinationLists { get; set; }
	public DbSet<ProductivityAssignment> ProductivityAssignments { get; set; }
	public DbSet<BlockTime> BlockTimes { get; set; }
	public DbSet<ServerEmailAccountListItem> ServerEmailAccounts { get; set; }
	public DbSet<UserEmailAccount> UserEmailAccounts { get; set; }
	public DbSet<Notification> Notifications { get; set; }
	public DbSet<MultitenancyScope> MultitenancyScopes { get; set; }
}
