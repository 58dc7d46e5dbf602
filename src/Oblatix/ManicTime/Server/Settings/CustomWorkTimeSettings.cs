namespace Oblatix.ManicTime.Server.Settings;

/// <summary>A user's own work time; only the owner is read here, other stored values are kept.</summary>
public class CustomWorkTimeSettings
{
    public int UserId { get; set; }

    [Newtonsoft.Json.JsonExtensionData]
    public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; }
}
