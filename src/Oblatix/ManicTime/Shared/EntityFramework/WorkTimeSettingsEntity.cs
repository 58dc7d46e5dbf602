/*
 * Entity row linking a work-time settings record to a server user's id.
 */
namespace Oblatix.ManicTime.Shared.EntityFramework;

public class WorkTimeSettingsEntity
{
	public int Id { get; set; }
	public int ServerUserId { get; set; }
}
