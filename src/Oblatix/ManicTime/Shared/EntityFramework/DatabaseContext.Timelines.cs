/*
 * Adds the timeline, e-mail account and automatic notification settings tables to the shared
 * database context.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.EntityFramework;

public partial class DatabaseContext
{
    public DbSet<Timeline> Timelines { get; set; }
    public DbSet<EmailAccountEntry> EmailAccounts { get; set; }
    public DbSet<AutomaticNotificationsSettings> AutomaticNotificationsSettings { get; set; }
}
