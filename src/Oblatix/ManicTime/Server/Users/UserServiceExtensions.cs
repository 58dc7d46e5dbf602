/*
 * Convenience overload that asks the batch GetAllowedOperationsAsync about one user and unwraps
 * the single entry it returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
            ServerUser user, int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var result = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
            // Single throws if the batch result does not hold exactly one entry.
            return result.Single().Value;
        }
    }
}
