/*
 * Builds absolute API URLs for server resources by putting "/api/" before a relative path and
 * resolving it through UrlHelper. Methods that take query values first get a URL with
 * "name={name}" placeholders from CreateParameters, then swap each placeholder for its real value
 * with string Replace.
 */
using System.Xml;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links;

public class Uris(UrlHelper urlHelper) : IUris
{
    public string Home() =>
        CreateUri("");

    public string Timelines() =>
        CreateUri("timelines");

    public string Token() =>
        CreateUri("token");

    public string Environments() =>
        CreateUri("environments");

    public string Environment(string environmentId) =>
        CreateUri($"environments/{environmentId}");

    public string Screenshots() =>
        CreateUri("screenshots");

    public string ScreenshotsEnvironment(string environmentId) =>
        CreateUri($"screenshots/{environmentId}");

    public string ScreenshotsByQuery(string environmentId) =>
        CreateUri($"screenshots/{environmentId}/byquery");

    public string ListScreenshots(string environmentId) =>
        CreateUri($"screenshots/{environmentId}/list");

    /// <summary>
    /// The timestamp goes into the query as given, e.g. environment "e1" and timestamp "5" give an
    /// absolute URL ending "/api/screenshots/e1/list?updatedAfterTimestamp=5".
    /// </summary>
    public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp) =>
        CreateUri($"screenshots/{environmentId}/list", "updatedAfterTimestamp")
            .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);

    public string Screenshot(string environmentId, string fileName) =>
        CreateUri($"screenshots/{environmentId}/{fileName}");

    public string GenerateScreenshotThumbnails(string environmentId) =>
        CreateUri($"screenshots/{environmentId}/generateThumbnails");

    public string Timeline(string timelineKey) =>
        CreateUri($"timelines/{timelineKey}");

    public string TimelineChanges(string timelineKey) =>
        CreateUri($"timelines/{timelineKey}/changes");

    public string TimelineActivities(string timelineKey) =>
        CreateUri($"timelines/{timelineKey}/activities");

    public string TimelineActivityUpdates(string timelineKey) =>
        CreateUri($"timelines/{timelineKey}/activityupdates");

    /// <summary>
    /// When updatedAfterTimestamp is null, the plain activities URL has no placeholders, so all
    /// three Replace calls find nothing and fromTime and toTime are left out. Otherwise both times
    /// are written by XmlConvert in Unspecified mode, so no time-zone offset is added.
    /// </summary>
    public string TimelineUpdatedActivities(
        string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp) =>
        (updatedAfterTimestamp is null
                ? TimelineActivities(timelineKey)
                : CreateUri($"timelines/{timelineKey}/activities", "fromTime", "toTime", "updatedAfterTimestamp"))
            .Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
            .Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
            .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");

    public string TimelineProperties(string timelineKey) =>
        CreateUri($"timelines/{timelineKey}/properties");

    public string TagCombinationList() =>
        CreateUri("tagcombinationlist");

    public string ClientState() =>
        CreateUri("clientState");

    public string ClientSettings() =>
        CreateUri("clientSettings");

    public string AvailableTagcombinationList() =>
        CreateUri("availabletagcombinationlist");

    /// <summary>
    /// The relative path is placed after "/api/"; Home passes an empty path and gets the "/api/"
    /// root. Any placeholders stay literal until the caller replaces them.
    /// </summary>
    private string CreateUri(string relativeUrl, params string[] parameters) =>
        urlHelper.GetAbsoluteUrl($"/api/{relativeUrl}") + CreateParameters(parameters);

    /// <summary>
    /// A null or empty array gives an empty string, so no "?" is added. For ["fromTime", "toTime"]
    /// the tripled braces yield "?fromTime={fromTime}&amp;toTime={toTime}".
    /// </summary>
    private static string CreateParameters(string[] parameters) =>
        parameters?.Length > 0
            ? $"?{string.Join("&", parameters.Select(name => $"{name}={{{name}}}").ToArray())}"
            : string.Empty;
}
