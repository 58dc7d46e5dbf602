namespace Oblatix.ManicTime.Shared.EntityFramework;

public class TimelineSegmentEntity
{
	public int Id { get; set; }
	public int IUserId { get; set; }
}
