namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// StartsWithPath is null unless the configured path ends in '*'.
/// </summary>
public record RequestMatcherPath(string Path, string StartsWithPath)
{
    public static RequestMatcherPath Parse(string path) =>
        path is [.., '*']
            ? new(path[..^1].TrimEnd('/'), path[..^1])
            : new(path.TrimEnd('/'), default!);

    public bool Matches(string path) =>
        Path == path || StartsWithPath is not null && path.StartsWith(StartsWithPath);
}
