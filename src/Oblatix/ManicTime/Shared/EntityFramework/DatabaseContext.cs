using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.EntityFramework;

/// <summary>
/// The server's one database: a SQLite file in the settings' data folder. Other areas add their
/// sets in their own parts of this class.
/// </summary>
public partial class DatabaseContext(GlobalAppSettings settings) : DbContext
{
	public DbSet<ServerUser> ServerUsers { get; set; }
	public DbSet<RelationalIntId<IUser, IService>> IUserServerUsers => Set<RelationalIntId<IUser, IService>>(nameof(IUserServerUsers));
	public DbSet<RelationalIntId<IUser, IService>> IUserServerServerUsers => Set<RelationalIntId<IUser, IService>>(nameof(IUserServerServerUsers));
	public DbSet<WorkTimeSettingsEntity> WorkTimeSettings { get; set; }
	public DbSet<TimelineSegmentEntity> TimelineSegments { get; set; }

	protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
		optionsBuilder.UseSqlite($"Data Source={Path.Combine(settings.GetSnapshot().DataDir(), "Server.db")}");

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// Both relation tables hold the same shape: the right side is the server user.
		foreach (var table in new[] { nameof(IUserServerUsers), nameof(IUserServerServerUsers) })
		{
			modelBuilder.SharedTypeEntity<RelationalIntId<IUser, IService>>(table, relation =>
			{
				relation.HasKey(r => new { r.LeftId, r.RightId });
				relation.HasOne(typeof(ServerUser), nameof(RelationalIntId<IUser, IService>.Right)).WithMany()
					.HasForeignKey(nameof(RelationalIntId<IUser, IService>.RightId));
			});
		}
	}
}
