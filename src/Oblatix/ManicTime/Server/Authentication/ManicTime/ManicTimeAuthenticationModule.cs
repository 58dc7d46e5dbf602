/*
 * Checks requests that carry a Basic Authorization header. The credentials are Base64-decoded, the
 * user is looked up among ManicTime users by lowercased name, and the password is verified against
 * the stored hash. A request without that header gets no result rather than a failure.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in stand-in: HTTP Basic credentials checked against the stored local users. The signed-in
/// user is left in the request's items for UiRequestAuthenticationMiddleware.
/// </summary>
public class ManicTimeAuthenticationModule(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory loggerFactory,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher) : AuthenticationHandler<AuthenticationSchemeOptions>(options, loggerFactory, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // The scheme comparison is case-sensitive, so a header that starts with "basic" in lower
        // case gets no result instead of a failure.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName)
            return AuthenticateResult.NoResult();

        // Base64 always decodes to fewer bytes than its text has characters, so a buffer the
        // length of the text is always big enough.
        var decoded = new byte[(header.Parameter ?? "").Length];
        if (!Convert.TryFromBase64String(header.Parameter ?? "", decoded, out var length))
            return AuthenticateResult.Fail("Malformed credentials.");
        // This splits at the first colon only, so a password may contain colons. With no colon
        // there is one part, the length check below rejects every user, and the request fails; an
        // empty parameter fails the same way.
        var credentials = Encoding.UTF8.GetString(decoded, 0, length).Split(':', 2);
        var users = await userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", credentials[0].ToLower()), Context.RequestAborted);
        // A locked user cannot sign in.
        var user = users.SingleOrDefault(u => u.LockSecret == null && u.Password != null && credentials.Length == 2 &&
                                              passwordHasher.VerifyPassword(u.Password, credentials[1]));
        if (user == null)
            return AuthenticateResult.Fail("Invalid user name or password.");

        // The user is keyed by the ServerUser type. The claim keeps the name as typed, not
        // lowercased.
        Context.Items[typeof(ServerUser)] = user;
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, credentials[0])], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The base handler then sets status 401. This header names the scheme the client must
        // answer with.
        Response.Headers.WWWAuthenticate = SchemeName;
        return base.HandleChallengeAsync(properties);
    }
}
