using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A sequence value handed to clients as an "updated after" marker.
/// </summary>
public class RandomSequence(long value)
{
    public string Format() => value.ToString(CultureInfo.InvariantCulture);
}
