/*
 * Locks a stored user by finding it through its type and key, encrypting the caller's lock secret
 * and saving the locked result.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.LockUserAsync"))
            {
                // The cast throws InvalidCastException for any other IUserSource implementation.
                var manicTimeUser = (ManicTimeUser)user;

                // A null or empty secret is rejected before the database is queried.
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                    throw new ArgumentException("LockUser arguments are missing.");

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault throws if the type and key match more than one user.
                var serverUser = users.SingleOrDefault();

                // No match gives null instead of an exception.
                if (serverUser == null)
                    return null;

                return await _userDatabase.SaveAsync(serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret)), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
