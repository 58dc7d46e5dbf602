using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Shared.Timelines;

public class Timeline
{
    [Key]
    public string TimelineKey { get; set; }
    public int OwnerId { get; set; }
    public int CreatedByUserId { get; set; }
    public TimelineSchema Schema { get; set; }
    public TimelineEnvironment Environment { get; set; }

    /// <summary>
    /// The device name of the given environment, or of the timeline's own when none is given.
    /// </summary>
    public string GetDeviceDisplayName(TimelineEnvironment environment) =>
        (environment ?? Environment)?.DeviceDisplayName;
}

[Owned]
public class TimelineSchema
{
    public TimelineSchemaType Type { get; set; }
}

[Owned]
public class TimelineSchemaType
{
    public string Name { get; set; }
}

[Owned]
public class TimelineEnvironment
{
    public string DeviceDisplayName { get; set; }
}

/// <summary>
/// One email account of a user; the primary one is where the user's notifications go.
/// </summary>
public class EmailAccountEntry
{
    [Key]
    public int Key { get; set; }
    public int UserId { get; set; }
    public string Value { get; set; }
    public bool IsPrimary { get; set; }
}

public class AutomaticNotificationsSettings
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int UserId { get; set; }
    public int? EmailAccountId { get; set; }
}
