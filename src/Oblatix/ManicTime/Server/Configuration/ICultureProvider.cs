namespace Oblatix.ManicTime.Server.Configuration;

/// <summary>
/// Taken by the user service and not yet asked anything.
/// </summary>
public interface ICultureProvider
{
}

public class CultureProvider : ICultureProvider
{
}
