/*
 * Tests RequestMatcherPath: a trailing slash is ignored, a plain path matches only itself, and a
 * trailing "*" matches the prefix itself and anything below it, but not a different path that
 * merely shares characters.
 */
using Oblatix.ManicTime.Server.Logging;
using Xunit;

namespace Server.Tests;

public class RequestMatcherPathTests
{
    [Fact]
    public void Matches_exact_path_prefix_with_star_and_ignores_trailing_slash()
    {
        var exact = RequestMatcherPath.Parse("/api/timelines/");
        Assert.True(exact.Matches("/api/timelines"));
        Assert.False(exact.Matches("/api/timelines/x"));

        var prefix = RequestMatcherPath.Parse("/api/*");
        Assert.True(prefix.Matches("/api/timelines/x"));
        Assert.True(prefix.Matches("/api"));
        Assert.False(prefix.Matches("/ui-api/x"));
    }
}
