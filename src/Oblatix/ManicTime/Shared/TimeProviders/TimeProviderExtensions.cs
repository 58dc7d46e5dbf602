using System;

namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    /// <summary>The current UTC time, marked with the kind asked for.</summary>
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind) =>
        DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);
}
