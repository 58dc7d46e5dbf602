/*
 * Represents a Windows account by its security id string, used as the user key, and its account
 * name. An optional delegate fetches display details by that id. Create builds one from a
 * WindowsIdentity, and GetUserDetailsAsync runs the delegate under a time limit combined with the
 * caller's token.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        /// <summary>
        /// Optional. When it is null, GetUserDetailsAsync returns null without doing a lookup.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

        public string UserType => "Windows";
        public string UserKey { get; }
        public string Username { get; }
        public DomainUserSourceType SourceType => DomainUserSourceType.ExternalUserSource;

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
        }

        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            if (windowsIdentity == null)
            {                
                throw new ArgumentNullException(nameof(windowsIdentity));
            }

            // An anonymous identity has no user SID, and the SID is the key this type is built on.
            if (windowsIdentity.User == null)
            {
                throw new ArgumentException($"Cannot create anonymous windows user.", nameof(windowsIdentity));
            }

            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);            
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The timeout source is linked with the caller's token, so the delegate receives a
            // token that is cancelled by whichever fires first. Both sources are disposed when the
            // method returns.
            using var cts = new CancellationTokenSource(timeout);
            using var ctsParent =
                CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken);

            UserDetails userDetails = null;
            if (_getUserDetailsBySidAsync != null)
            {
                userDetails = await _getUserDetailsBySidAsync(UserKey, ctsParent.Token);
            }

            return userDetails;
        }
    }
}
