/*
 * Resolves Windows accounts and their directory details. Find and FindBySecurityId translate
 * between account names and security identifiers. They produce WindowsUser objects whose detail
 * lookups are wired back to this class's GetUserDetailsAsync, which tries the local machine and
 * then the domain on a pool thread. TryGetUserInfo queries only the domain, by username. Several
 * lookup failures come back as null results or logged errors rather than exceptions.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser Find(string username)
        {            
            var fullUsername = username.Contains('\\') || username.Contains('@') 
                ? username
                : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
            
            var ntAccount = new NTAccount(fullUsername);

            try
            {
                // Unknown accounts make the translation throw a SystemException subclass, which is
                // turned into a null result.
                return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
            }
            catch (SystemException)
            {
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser FindBySecurityId(string securityIdentifier)
        {
            // The string is parsed as SID syntax outside any try block, so malformed input throws
            // to the caller.
            return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public (bool, IWindowsUser, string) TryGetUserInfo(ServerUser user) =>
            (TryGetUserInfo(user, out var windowsUser, out var error), windowsUser, error);

        /// <summary>
        /// Looks the user name up in the domain; when it is not there, false and the reason.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool TryGetUserInfo(IUserSource user, out IWindowsUser windowsUser, out string error)
        {
            // Only the domain context is used here, unlike GetUserDetailsAsync, which checks the
            // machine first.
            using var principalContext = new PrincipalContext(ContextType.Domain);
            var userPrincipal = UserPrincipal.FindByIdentity(principalContext, user.Username);
            // The display name falls back to the principal's Name when DisplayName is null.
            windowsUser = userPrincipal == null
                ? null
                : new DirectoryUser(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress,
                    userPrincipal.GivenName, userPrincipal.Surname);
            error = windowsUser == null ? $"User \"{user.Username}\" not found in the domain." : null;
            return windowsUser != null;
        }

        /// <summary>
        /// Emails live on the user's row, which the rename has already given the new name; nothing
        /// else here keeps them by user name.
        /// </summary>
        public Task UpdateEmailsToOtherUserInternalProfilesAsync(string username, string oldUsername, CancellationToken cancellationToken) =>
            Task.CompletedTask;

        [SupportedOSPlatform("windows")]
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            // Runs the blocking directory queries on the thread pool. Machine is tried before
            // Domain, and the first result that has a name wins. For example, a local account
            // found on the machine never reaches the domain query.
            return Task.Run(() =>
            {
                try
                {
                    foreach (var type in new[] { ContextType.Machine, ContextType.Domain })
                    {
                        // Checking before and after each query lets cancellation end the loop
                        // between the slow directory calls.
                        cancellationToken.ThrowIfCancellationRequested();

                        var userDetails = GetUserDetails(securityIdentifier, type);

                        cancellationToken.ThrowIfCancellationRequested();

                        if (userDetails?.Name != null)
                        {
                            return userDetails;
                        }
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    ApplicationLog.WriteError(e);
                }

                return null;
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails GetUserDetails(string identifier, ContextType type)
        {
            // A failure for one context type is logged and returns null, so the loop above moves
            // on to the next context.
            try
            {               
                using var principalContext = new PrincipalContext(type);
                var userPrincipal = UserPrincipal.FindByIdentity(
                                principalContext, identifier);
                
                if (userPrincipal != null)
                {
                    return new UserDetails(userPrincipal.DisplayName ?? 
                                           userPrincipal.Name, userPrincipal.EmailAddress);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);                
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser FindByIdentityReference(IdentityReference identityReference)
        {            
            try
            {
                var ntAccount = identityReference.Translate(typeof(NTAccount));
                // The new user gets this class's GetUserDetailsAsync as its detail delegate, which
                // is how WindowsUser.GetUserDetailsAsync reaches the directory.
                return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
            }
            catch (IdentityNotMappedException)
            {
                // A SID with no account mapping gives null instead of throwing.
                return null;
            }            
        }
    }
}
