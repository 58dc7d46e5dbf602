/*
 * Manages user accounts: changing a user's email, checking whether an operation is allowed for a
 * user, creating users and deactivating them. Each method reads or writes users through
 * _userDatabase. Both creation and the permission check ask IsUserCountBelowLicenseLimitAsync, so
 * the license limit shapes what is allowed and how new users are stored. A new ManicTime user is
 * saved first and then given a server role.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default)
    {
        using var profilingTask = Profiler.Task("UserService.ChangeUserEmailAsync");
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one user matches the id; none leads to the
        // NotFoundException below.
        var user = users.SingleOrDefault();

        if (user == null)
            throw new NotFoundException($"User with id {userId} could not be found.");

        // For "ManicTime" users the email goes in as both the first and third arguments, with null
        // fourth; "Windows" users keep their username, display name and key and get the email as
        // the fourth argument.
        user = user.UserType switch
        {
            "ManicTime" => user.Update(email, user.Name, email, null),
            "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
            _ => throw new UserNotFoundException()
        };

        // We don't want to user to set his token/password when he should be setting it for the first time
        if (user.Password != null)
        {
            // Only users that already have a password get this step; it keeps that password and
            // passes two newly generated tokens, each encrypted on its own.
            user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // The caller's token is not used here, so a cancellation after the lookup does not stop
        // the save.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<bool> CheckAllowedOptionsForUser(int currentUserId, ServerUser user,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // The operation counts as allowed only if it appears in the list this builder produces for
        // the given user.
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType,
            currentUserId, isUserCountBelowLicenseLimit));

        return usersOperationBuilder.GetAllowedOperations(user)
            .Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser,
        CancellationToken cancellationToken = default)
    {
        using var profilingTask = Profiler.Task("UserService.CreateUserAsync");
        // A directory user is created from its source's own details, as GetOrCreateAsync does.
        if (manicTimeUser is not ManicTimeUser)
            return await CreateFromDetailsAsync(manicTimeUser, manicTimeUser.UserKey, cancellationToken).ConfigureAwait(false);

        var user = (ManicTimeUser) manicTimeUser;

        // Checked before anything is encrypted or saved, so invalid input leaves the database
        // untouched.
        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        var lockSecret = TripleDesCipher.Encrypt(user.LockSecret);

        var userToCreate = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName, null, null, null, null, lockSecret, 1);

        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // When the license limit is reached, the user is still created but saved archived.
        if (!isUserCountBelowLicenseLimit)
        {
            userToCreate = userToCreate.Archive();
        }

        var createdUser = await _userDatabase.SaveAsync(userToCreate, cancellationToken).ConfigureAwait(false);
        // Uses the user returned by SaveAsync, so the role is assigned to the stored record.
        await _serverRoleDatabase.AssignUserToUnassignedMemberServerRoleAsync(createdUser, cancellationToken).ConfigureAwait(false);
        return createdUser;
    }

    public async Task<ServerUser?> SetInActiveAsync(ServerUser serverUser,
        CancellationToken cancellationToken = default)
    {
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        // A missing user returns null with nothing saved; several matches for the type and key
        // make SingleOrDefault throw.
        var userToDeactive = users.SingleOrDefault();

        if (userToDeactive == null)
            return null;

        var deActiveUser = userToDeactive.Deactivate();

        return await _userDatabase.SaveAsync(deActiveUser, cancellationToken).ConfigureAwait(false);
    }
}
