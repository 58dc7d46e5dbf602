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
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateUserAsync"))
            using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                var serverUser = users.SingleOrDefault();

                if (serverUser == null)
                {
                    if (userSource.GetType() == typeof(ManicTimeUser))
                        throw new UserNotFoundException();

                    using (Profiler.Task("CreateUser"))
                    {
                        var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                        serverUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails?.Name ?? "", userDetails?.Email);

                        var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                        if (!isBelowLimit)
                            serverUser = serverUser.Archive();

                        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

                        return new GetOrCreateUserResult(serverUser, false);
                    }
                }

                if (serverUser.Username != (userSource.Username ?? ""))
                {
                    serverUser = await _userDatabase.SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey, null), cancellationToken).ConfigureAwait(false);
                }

                return new GetOrCreateUserResult(serverUser, true);
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
            {
                var result = new List<ServerUser>();

                foreach (var userSource in userSources)
                {
                    var x = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                    result.Add(x.ServerUser);
                }

                return result.ToArray();
            }
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.GetLicense();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

            return users.Length < (license?.Options.MaxUsers ?? 1);
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.LockUserAsync"))
            {
                var manicTimeUser = (ManicTimeUser)user;

                if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                    throw new ArgumentException("LockUser arguments are missing.");

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                var serverUser = users.SingleOrDefault();

                if (serverUser == null)
                    return null;

                var x = serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
                var y = await _userDatabase.SaveAsync(x, cancellationToken).ConfigureAwait(false);

                return y;
            }
        }
    }
}
