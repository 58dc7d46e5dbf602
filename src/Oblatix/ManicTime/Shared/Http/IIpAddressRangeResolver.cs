namespace Oblatix.ManicTime.Shared.Http;

/// <summary>
/// Taken by the user service and not yet asked anything.
/// </summary>
public interface IIpAddressRangeResolver
{
}

public class IpAddressRangeResolver : IIpAddressRangeResolver
{
}
