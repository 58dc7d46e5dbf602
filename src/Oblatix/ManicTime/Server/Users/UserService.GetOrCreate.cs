/*
 * Looks up server users by source type and key, creating one from the source's own details when
 * none exists; it also records password-reset requests and builds per-user sets of allowed
 * operations. GetOrCreateAsync takes the db1 lock and calls GetAsync. Only when that finds nothing
 * does it call CreateFromDetailsAsync, which asks the source's details factory for the fields and
 * hands them to CreateAsync. ForgetPasswordAsync and GetUsersAllowedOperations read from the user
 * database and the settings without that lock.
 */
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.ExtensionMethods;
using Oblatix.ManicTime.Server.RepositoryContext;
using Oblatix.ManicTime.Server.UiHandlers.AuthenticationAndAuthorization;
using Oblatix.ManicTime.Shared.Events;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.DataProtection;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
  // ReSharper disable once PrivateFieldCanBeConvertedToLocalVariable
  private readonly ILocker _db1Locker = db1Locker;
  /// <summary>
  /// Passed to each user source's details factory when a new user is built.
  /// </summary>
  private readonly NotificationSender _notificationSender = notificationSender;
  // ReSharper disable once PrivateFieldCanBeConvertedToLocalVariable
  private readonly IIpAddressRangeResolver _ipAddressRangeResolver = ipAddressRangeResolver;
  private readonly ICultureProvider _cultureProvider = cultureProvider;
  private readonly StatisticsProvider _statisticsProvider = statisticsProvider;

  public async Task<ServerUser?> GetAsync(
    IUserSource userSource,
    CancellationToken cancellationToken
  )
  {
    using (Profiler.Task(
           nameof(UserService) + "." + nameof(GetAsync)
         ))
    {
      // Archived users are existing users too: a get-or-create must find them, not make another.
      var query =
        (UserDatabaseQuery.All with { IncludeArchived = true }).WithUserTypeAndKey(
          userSource.UserType,
          userSource.UserKey
        );

      var readUsers =
        await _userDatabase.GetAsync(
          query,
          cancellationToken
        ).ConfigureAwait(false);

      // SingleOrDefault gives null when no user matches the type and key, and throws if more than
      // one does.
      return
        readUsers.SingleOrDefault();
    }
  }

  public async Task<GetOrCreateUserResult> GetOrCreateAsync(
    IUserSource userSource,
    CancellationToken cancellationToken
  )
  {
    using (Profiler.Task(
           nameof(UserService) + "." + nameof(GetOrCreateAsync)
         ))
    using (await _db1Locker.LockAsync(cancellationToken).ConfigureAwait(false))
    {
      var user =
        await GetAsync(
          userSource,
          cancellationToken
        ).ConfigureAwait(false);

      if (user != null)
        return
          new GetOrCreateUserResult(
            userSource.GetType(),
            user,
            created: false
          );

      // ThrowIfNull makes a source with no user key fail here, before any details are fetched or a
      // user is saved.
      var createdUser =
        await CreateFromDetailsAsync(
          userSource,
          userSource.UserKey.ThrowIfNull(),
          cancellationToken
        ).ConfigureAwait(false);

      return
        new GetOrCreateUserResult(
          userSource.GetType(),
          createdUser,
          created: true
        );
    }
  }

  /// <summary>
  /// Saves a new user from the source's own details, the way CreateAsync does.
  /// </summary>
  async Task<ServerUser> CreateFromDetailsAsync(
    IUserSource userSource,
    string? userKey,
    CancellationToken cancellationToken
  )
  {
    // The source supplies its own name, credentials, preferences and allowed operations; the
    // factory may use the notification sender while building them.
    var details =
      await
      userSource.UserDetailsFactory(
        _notificationSender,
        cancellationToken
      );

    return
      await CreateAsync(
        userSource.UserType,
        userKey,
        details.Name,
        details.Username,
        details.Password,
        details.IsDisabled,
        details.Email,
        details.PreferredChart,
        null,
        details.Summary,
        details.PreferredGrouping,
        details.PreferredTheme,
        details.AllowedOperations,
        details.AllowedReportsOperations,
        cancellationToken
      ).ConfigureAwait(false);
  }

  public async Task<ServerUser?> ForgetPasswordAsync(
    ManicTimeUser manicTimeUser,
    CancellationToken cancellationToken
  )
  {
    using (Profiler.Task(
           nameof(UserService) + "." + nameof(ForgetPasswordAsync)
         ))
    {
      // Both the reset secret and its date are required. A missing one is a caller error, so it
      // throws rather than returning null.
      if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
          manicTimeUser.PasswordResetDate == null)
      {
        throw
          new ArgumentException(
            "ForgetPassword arguments are missing."
          );
      }

      // Unlike GetAsync, this query does not set IncludeArchived.
      var serverUser =
        (await _userDatabase.GetAsync(
          UserDatabaseQuery.All.WithUserTypeAndKey(
            manicTimeUser.UserType,
            manicTimeUser.UserKey
          ),
          cancellationToken
        ).ConfigureAwait(false)
        ).SingleOrDefault();

      // No reset is recorded for a user that isn't found or that carries a lock secret; the caller
      // gets null in both cases.
      if (serverUser == null ||
          !string.IsNullOrEmpty(serverUser.LockSecret))
      {
        return null;
      }

      // The reset secret is stored encrypted with TripleDesCipher. ForgetPassword returns the user
      // to save, and the saved user from SaveAsync is what the caller receives.
      var forgottenPassword =
        serverUser.ForgetPassword(
          TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret),
          manicTimeUser.PasswordResetDate.Value
        );

      return
        await
        _userDatabase.SaveAsync(
          forgottenPassword,
          cancellationToken
        ).ConfigureAwait(false);
    }
  }

  public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>>
    GetUsersAllowedOperations(
      IEnumerable<ServerUser> users,
      int currentUserId,
      CancellationToken cancellationToken
    )
  {
    // The authentication type is read once from a settings snapshot and shared by every user's
    // operation set.
    var userAuthType =
      _globalAppSettings.GetSnapshot().AuthenticationType();

    // When the user count is not below the license limit, canUsersBeManaged is false for every
    // user in the result.
    var isBelowLicenseLimit =
      await
      IsUserCountBelowLicenseLimitAsync(
        cancellationToken
      ).ConfigureAwait(false);

    var usersOperationBuilder =
      new UsersAllowedOperationsBuilder(
        allowedOperationsBuilder:
        new UserAllowedOperationsBuilder(
          authenticationType: userAuthType,
          currentUserId: currentUserId,
          canUsersBeManaged: isBelowLicenseLimit
        )
      );

    // The result is keyed by UserId, and ToDictionary throws if the same user id appears twice in
    // the input.
    return
      users.ToDictionary(
        a => a.UserId,
        usersOperationBuilder.Build
      );
  }
}
