namespace Oblatix.ManicTime.Server.UiHandlers.AuthenticationAndAuthorization;

/// <summary>
/// Taken by the user service and not yet asked anything.
/// </summary>
public class StatisticsProvider
{
}
