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
            // A bare name gets the machine's NetBIOS domain in front, so "name" becomes
            // "DOMAIN\name"; names holding a backslash or an @ are used as given.
            var fullUsername = username.Contains('\\') || username.Contains('@') 
                ? username
                : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
            
            var ntAccount = new NTAccount(fullUsername);

            try
            {
                // A name that cannot be translated to a security ID gives null instead of an
                // exception.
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
            return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            // The directory calls block, so they run on the thread pool.
            return Task.Run(() =>
            {
                try
                {
                    // The machine's local accounts are searched before the domain, and the first
                    // result with a name wins.
                    foreach (var type in new[] { ContextType.Machine, ContextType.Domain })
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var userDetails = GetUserDetails(securityIdentifier, type);

                        cancellationToken.ThrowIfCancellationRequested();

                        if (userDetails?.Name != null)
                        {
                            return userDetails;
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }

                return null;
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails GetUserDetails(string identifier, ContextType type)
        {
            try
            {               
                using var principalContext = new PrincipalContext(type);
                var userPrincipal = UserPrincipal.FindByIdentity(
                                principalContext, identifier);
                
                if (userPrincipal != null)
                {
                    // The display name falls back to the account name when it is not set.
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
                // The resulting user looks up its details through GetUserDetailsAsync on this
                // finder.
                return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }            
        }
    }
}
