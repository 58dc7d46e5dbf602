using Oblatix.ManicTime.Shared.TranslationServices;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// One activity of an activity report, in either a group or a group list (a tag combination).
/// </summary>
public class ActivityReportActivity
{
    public int ActivityId { get; set; }
    public ActivityTimeline Timeline { get; set; }
    public int? GroupListId { get; set; }
    public string Name { get; set; }
    public ActivityGroup Group { get; set; }
    public ActivityGroupList GroupList { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public bool? IsBillable { get; set; }
    public string Details { get; set; }

    /// <summary>
    /// The activity's details as recorded; they need no translation.
    /// </summary>
    public string GetDetailsDescription(ITranslation translation) => Details;
}

public class ActivityTimeline
{
    public string EnvironmentId { get; set; }
    public string TimelineKey { get; set; }
}

public class ActivityGroup
{
    public string Name { get; set; }
    public ReportGroupType ReportGroupType { get; set; }
    public string Key { get; set; }
    public byte[] Icon16 { get; set; }
    public bool? IsBillable { get; set; }
    public string Color { get; set; }
    public bool SkipColor { get; set; }
}

public class ActivityGroupList
{
    public ReportGroupType ReportGroupType { get; set; }
    public string Key { get; set; }
    public string Color { get; set; }
    public IEnumerable<ActivityGroup> Groups { get; set; }
}
