/*
 * Two maintenance passes load users and handle them one at a time. The first removes the
 * references held by users flagged as deleted. The second clears password-reset data that has no
 * recorded date or is more than a day old, saving each changed user separately.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
    {
        using var profileTask = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllDeletedUserReferences)}");
        // The flag widens the query to users marked as deleted, which the filter below then
        // selects.
        var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);

        foreach (var user in allUsers.Where(a => a.Deleted))
        {
            // Users are handled one after another, so a cancellation partway through leaves the
            // earlier users already processed.
            await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using var profileTask = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}");
        var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

        // A reset is cleared when a secret exists and either no date is stored or more than one
        // day has passed: 30 hours gives TotalDays 1.25 and is cleared, while exactly 24 hours
        // gives 1 and is kept.
        foreach (var user in allUsers.Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || (_timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc) - a.PasswordResetDate.Value).TotalDays > 1)))
        {
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }
}
