namespace Oblatix.ManicTime.Shared.EntityFramework;

/// <summary>
/// One tag item of a timeline: tags over a time span. IUserId is the timeline's owner.
/// </summary>
public class TimelineSegmentEntity
{
	public int Id { get; set; }
	public int IUserId { get; set; }
	public string TimelineKey { get; set; }
	public DateTime StartTime { get; set; }
	public DateTime EndTime { get; set; }
	public string Tags { get; set; }
}
