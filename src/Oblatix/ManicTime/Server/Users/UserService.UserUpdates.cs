/*
 * Updates stored users. Each public method loads one user from the user database, by type and key
 * or by id, then saves the value returned by the user's own update method. Each method runs inside
 * a profiler task. The private helper compares lock secrets in constant time.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.ResetPasswordHardAsync", null);

        // All three inputs must be non-empty, and the check runs before any database read, so bad
        // input never touches storage.
        if (
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret)
        )
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var found = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        // If more than one user matches, SingleOrDefault throws. If none matches, the result is
        // null, and the caller gets null rather than an exception.
        var foundServerUser = found.SingleOrDefault();

        if (foundServerUser is null)
        {
            return null;
        }

        // The password goes through the password hasher, while the token and cookie secret go
        // through the cipher.
        var password = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        // The value returned here is what gets saved, so the result of ResetPasswordHard must not
        // be discarded.
        var serverUser = foundServerUser.ResetPasswordHard(password, token, cookieSecret);

        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.SetMailErrorAsync", null))
        {
            var found = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false);
            var foundServerUser = found.SingleOrDefault();

            if (foundServerUser is null)
            {
                // In this method a missing user is an error, unlike the reset and primary-team
                // methods, which return null.
                throw new ArgumentException($"User with id {userId} could not be found.");
            }

            if (foundServerUser.UserType != "ManicTime")
            {
                throw new InvalidOperationException("Invalid user type");
            }

            // A null or empty lock secret is rejected the same way.
            if (string.IsNullOrEmpty(foundServerUser.LockSecret))
            {
                throw new InvalidOperationException("Invalid user active status.");
            }

            foundServerUser = foundServerUser.SetMailError(mailError);

            await _userDatabase.SaveAsync(foundServerUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.SetPrimaryTeamAsync", null);
        var found = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
        var foundServerUser = found.SingleOrDefault();

        if (foundServerUser is null)
        {
            return null;
        }

        // A null primaryTeamId is passed through unchanged.
        foundServerUser = foundServerUser.SetPrimaryTeamId(primaryTeamId);

        return await _userDatabase.SaveAsync(foundServerUser, cancellationToken).ConfigureAwait(false);
    }

    private static bool LockSecretMatches(string? expected, string? actual)
    {
        // A null on either side never matches, even when both sides are null.
        if (expected is null || actual is null)
        {
            return false;
        }

        // Both strings are compared as UTF-8 bytes. Byte arrays of different lengths, such as "ab"
        // and "abc", give false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }
}
