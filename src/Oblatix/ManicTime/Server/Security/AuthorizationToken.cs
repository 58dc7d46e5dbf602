/*
 * Per-request permissions. A token lists the operations it allows, and the accessor holds the
 * current token, which starts as NotSet.
 */
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    CreateSetup,
    EditScreenshotsSettings,
    EditTimelines,
    ViewUsers
}

/// <summary>The operations the current request may perform.</summary>
public class AuthorizationToken(params Operation[] allowed)
{
    /// <summary>
    /// Built with no operations, so it authorizes nothing.
    /// </summary>
    public static AuthorizationToken NotSet { get; } = new();

    /// <summary>An administrator's token.</summary>
    public static AuthorizationToken All { get; } = new(Enum.GetValues<Operation>());

    /// <summary>
    /// A linear search of the allowed array. Duplicate entries change nothing.
    /// </summary>
    public bool IsAuthorized(Operation operation) => allowed.Contains(operation);

    /// <summary>The web host answers the exception with 403.</summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException("Operation not allowed: " + operation);
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; set; }
}

public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token { get; set; } = AuthorizationToken.NotSet;
}
