/*
 * Builds one search result entry from an activity report activity, turning its timeline, times,
 * grouping, colour, icon and billing data into plain strings and numbers. Wherever the activity
 * has no Group, grouping fields and colour come from its GroupList instead.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.TranslationServices;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

public record SearchResponseActivityItem(
    int ActivityId,
    string EnvironmentId,
    string TimelineKey,
    string Title,
    string Start,
    string End,
    double Duration,
    int ReportGroupType, 
    string ColorGroupKey,
    string Color,
    string IconHash,
    bool IsBillable,
    string DetailsDescription
    ) : SearchResponseItem
{
    public static SearchResponseActivityItem Create(ActivityReportActivity activity,
        ITranslation translation)
    {
        // Title is a tag-combination display name when GroupListId is set, otherwise the activity
        // name, or the group name if that is null or empty. Duration is in seconds, so a 90-minute
        // span gives 5400. When Group or its Icon16 is null, IconHash holds the colour string
        // instead. Billable falls back from the activity to the group, then to false.
        return new SearchResponseActivityItem(
            activity.ActivityId,
            activity.Timeline.EnvironmentId,
            activity.Timeline.TimelineKey,
            activity.GroupListId != null ?
                TagUtil.GetTagCombinationDisplayName(activity.Name) :
            string.IsNullOrEmpty(activity.Name) ?
                activity.Group.Name :
                activity.Name,
            activity.StartTime.ToString("s"),
            activity.EndTime.ToString("s"),
            (activity.EndTime - activity.StartTime).TotalSeconds,
            (int) (activity.Group?.ReportGroupType ?? activity.GroupList.ReportGroupType),
            activity.Group?.Key ?? activity.GroupList.Key,
            GetColor(activity),
            activity.Group?.Icon16 == null ? GetColor(activity) : HashHelper.GetIconHash(activity.Group.Icon16),
            activity.IsBillable ?? activity.Group?.IsBillable ?? false,
            activity.GetDetailsDescription(translation));
    }

    /// <summary>
    /// Uses a non-null group colour; otherwise TagUtil derives one from the group list's colour and
    /// its groups' colours and skip flags.
    /// </summary>
    private static string GetColor(ActivityReportActivity a)
    {
        return a.Group?.Color ?? TagUtil.GetColor(a.GroupList.Color,
            a.GroupList.Groups,
            c => c.Color,
            d => d.SkipColor);
    }
}
