/*
 * Renames users whose usernames clash when case is ignored, and resets a password once a supplied
 * reset secret matches the stored one. Renaming loads every user, groups non-blank usernames
 * case-insensitively and keeps one user per group under the name; the rest are saved with an
 * "_old" suffix. Under Windows authentication the kept user is the one whose Domain matches the
 * Windows lookup, otherwise the first in the group. Password reset finds one user by type and key,
 * compares secrets, then hashes and encrypts the new values before saving.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using var profilerStep = Profiler.Task(nameof(UserService) + "." + nameof(RenameDuplicateUsernames));

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

			var usersWithDuplicates = users
				.Where(user => user != null && !string.IsNullOrWhiteSpace(user.Username))
				.GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(grouping => grouping.Key, grouping => grouping.ToArray())
				.Where(group => group.Value.Length > 1);

			foreach (var (username, usersWithSameName) in usersWithDuplicates)
			{
				string windowsUser;
				if (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows")
					windowsUser = _windowsUserFinder.Find(username)?.Username.Split('\\')[0];
				else
					windowsUser = null;

				ServerUser activeUser;
				if (windowsUser != null)
				{
					activeUser = usersWithSameName.FirstOrDefault(user => user.Domain == windowsUser);
					if (activeUser == null)
						activeUser = usersWithSameName[0];
				}
				else
					activeUser = usersWithSameName[0];

				int oldUserNameSuffix = 0;
				foreach (var userWithSameName in usersWithSameName.Where(user => user != activeUser))
				{
					// Each renamed user keeps its own casing; three extra "Ann" users become
					// "Ann_old", "Ann_old1" and "Ann_old2".
					var newUsername = userWithSameName.Username + "_old" + (oldUserNameSuffix == 0 ? "" : oldUserNameSuffix.ToString());

					await _userDatabase.SaveAsync(userWithSameName.Update(newUsername, userWithSameName.DisplayName, userWithSameName.UserKey, null), cancellationToken).ConfigureAwait(false);

					ApplicationLog.WriteInfo($"User with id {userWithSameName.UserId} renamed from {userWithSameName.Username} to {newUsername}.");
					oldUserNameSuffix += 1;
				}
			}
		}

		public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var profilerStep = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordAsync));

			// Null or empty for any of the four values throws before the database is read.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
			    string.IsNullOrEmpty(manicTimeUser.Password) ||
			    string.IsNullOrEmpty(manicTimeUser.Token) ||
			    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPassword arguments are missing.");
			}

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			// SingleOrDefault gives null when nothing matches and throws if more than one user
			// matches.
			ServerUser user = users.SingleOrDefault();

			// Yields null when the user is absent, has no stored reset secret, or the decrypted
			// secret differs.
			if (user?.PasswordResetSecret == null || !SecretsEqual(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
				return null;

			var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
			string encryptedToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
			string encryptedCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
			var updatedUser = user.ResetPassword(hashedPassword, encryptedToken, encryptedCookieSecret);

			return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
		}

		private static bool SecretsEqual(string stored, string supplied)
		{
			// With a null side the two count as equal only when both are null.
			if (stored == null || supplied == null)
				return stored == supplied;

			// Compares the UTF-8 bytes in time that does not depend on where they differ;
			// different lengths give false.
			return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
				System.Text.Encoding.UTF8.GetBytes(stored),
				System.Text.Encoding.UTF8.GetBytes(supplied));
		}
	}
}
