/*
 * Drives UserService and the related user code through a child scope of the host's Autofac
 * container, its database and its settings file. The constructor installs a random TripleDes key
 * and IV so that stored secrets can be decrypted in asserts, and Dispose puts back the earlier
 * private delegates through reflection. Helpers add users with unique names, set the scope's
 * current user and token, write global settings, and give the trial status a seat count for one
 * body only. Tests outside WithSeats run without seats and see new users archived, and every test
 * makes its own users so they can share the database.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;
using Op = Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

/// <summary>
/// The user service and the visible users through the program's container, database and settings.
/// No licence is applied unless a test gives the trial (no-licence) status a seat count.
/// </summary>
[Collection(TestHost.Collection)]
public class UserServiceTests : IDisposable
{
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// The private static fields behind SetKey and SetIv, read and written through reflection.
    /// </summary>
    static readonly FieldInfo[] CipherKey = [typeof(TripleDesCipher).GetField("_getKey", Hidden)!, typeof(TripleDesCipher).GetField("_getIv", Hidden)!];
    /// <summary>
    /// Field initialisers run before the constructor body, so these are the delegates that were in
    /// place before SetKey and SetIv replace them.
    /// </summary>
    readonly object[] savedCipherKey = CipherKey.Select(f => f.GetValue(null)).ToArray();
    readonly TestHost host;
    readonly ILifetimeScope scope;

    public UserServiceTests(TestHost host)
    {
        this.host = host;
        // 24 bytes is a three-key TripleDES key, and 8 bytes is its block size, which the IV must
        // match.
        TripleDesCipher.SetKey(RandomNumberGenerator.GetBytes(24));
        TripleDesCipher.SetIv(RandomNumberGenerator.GetBytes(8));
        // The scoped user and token accessors set by SignIn live in this child scope, which
        // Dispose ends.
        scope = host.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
    }

    public void Dispose()
    {
        scope.Dispose();
        // Writes the saved delegates back, undoing the constructor's SetKey and SetIv.
        for (var i = 0; i < CipherKey.Length; i++)
            CipherKey[i].SetValue(null, savedCipherKey[i]);
    }

    T Get<T>() where T : notnull => scope.Resolve<T>();
    UserService Users => Get<UserService>();
    IUserDatabase Db => Get<IUserDatabase>();
    DatabaseContext Context() => Get<Func<DatabaseContext>>()();
    static string NewName() => $"u{Guid.NewGuid():N}"[..10] + "@example.com";

    /// <summary>
    /// Username and display name are both name, with fixed token and cookie values. Password and
    /// secrets stay null unless given.
    /// </summary>
    static ManicTimeUser Source(string name, string password = null, string lockSecret = null, string resetSecret = null) =>
        new(name, name, password, "token", "cookie", lockSecret, resetSecret);

    /// <summary>
    /// The host adds the user, the optional change is applied, and the result is saved. .Result
    /// blocks until the save ends.
    /// </summary>
    ServerUser Add(Func<ServerUser, ServerUser> change = null) =>
        Db.SaveAsync((change ?? (u => u))(host.AddUser(NewName(), "pw")), default).Result;

    void SignIn(ServerUser user, AuthorizationToken token = null)
    {
        Get<IUserAccessor>().User = user;
        // No token given means AuthorizationToken.NotSet, which clears any earlier grant.
        Get<IAuthorizationTokenAccessor>().Token = token ?? AuthorizationToken.NotSet;
    }

    async Task SetGlobal<T>(string key, T value)
    {
        using var updater = await host.Settings.GetUpdaterForGlobalScopeAsync(default);
        updater.Set(key, value);
        await updater.CommitAsync(default);
    }

    /// <summary>The trial (no licence key) status with the given seat count, for the body only.</summary>
    async Task WithSeats(int seats, Func<Task> body)
    {
        // Null when ClientSettings does not exist yet, which the finally block treats as a key to
        // delete.
        var saved = host.Settings.GetSnapshot().Get<JToken>("ClientSettings");
        var constants = (Dictionary<int, int>)typeof(ResourceData).GetField("Values", Hidden)!.GetValue(null)!;
        // A copy, because the live dictionary is emptied and refilled below.
        var savedConstants = constants.ToDictionary();
        // Sets the constants under ids 0 and 1, and under 6 the seat count, then applies the empty
        // key so the status becomes trial with that count.
        ResourceData.SetForTest(0, 1);
        ResourceData.SetForTest(6, seats);
        await Get<LicenseWriter>().SetLicenseAsync(LicenseKey.Empty, default);
        try
        {
            await body();
        }
        finally
        {
            constants.Clear();
            foreach (var (id, value) in savedConstants)
                constants[id] = value;
            using var updater = await host.Settings.GetUpdaterForGlobalScopeAsync(default);
            // No saved value means the key did not exist before, so it is deleted rather than set
            // to null.
            if (saved == null)
                updater.Delete("ClientSettings");
            else
                updater.Set("ClientSettings", saved);
            await updater.CommitAsync(default);
        }
    }

    [Fact]
    public async Task Get_or_create_finds_existing_users_and_creates_new_ones_archived_over_the_licence_limit()
    {
        var existing = Add();
        var name = NewName();
        var windowsName = "DOMAIN\\" + NewName();
        // The security id is built from an existing user's id so it is unique. The lookup delegate
        // returns the display name "Name " plus the id, and a fixed e-mail.
        var windowsUser = new WindowsUser("S-1-5-21-" + existing.Id, windowsName, (sid, _) => Task.FromResult(new UserDetails("Name " + sid, "w@example.com")));

        // The four sources are an existing user, a new user with a lock secret, an empty name and
        // a Windows account.
        var users = await Users.GetOrCreateUsersAsync([Source(existing.Username), Source(name, lockSecret: "lock"), Source(""), windowsUser], default);

        // Only three users come back, because the empty-name source yields none.
        Assert.Equal(3, users.Length);
        Assert.Equal(existing.Id, users[0].Id);
        var created = await Db.GetAsync(users[1].Id, default);
        // There are no seats, so the new user is created archived.
        Assert.Equal((name, true), (created.Username, created.Archived));
        // The lock secret is stored encrypted and decrypts back to the plain text.
        Assert.Equal("lock", TripleDesCipher.Decrypt(created.LockSecret));
        var createdWindows = await Db.GetAsync(users[2].Id, default);
        Assert.Equal(("Windows", "S-1-5-21-" + existing.Id, windowsName, "Name S-1-5-21-" + existing.Id, "w@example.com", true),
            (createdWindows.UserType, createdWindows.UserKey, createdWindows.Username, createdWindows.DisplayName, createdWindows.Email, createdWindows.Archived));
        // Each new user, including the Windows one, gets only the member role.
        foreach (var user in users[1..])
            Assert.Equal([ServerRoleDatabase.MemberRoleName], (await Get<ServerRoleDatabase>().GetServerRolesFromUserAsync(user.Id, default)).Select(r => r.Name));
        // The test expects ArgumentException for a list that holds just one new source built with
        // the defaults.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.GetOrCreateUsersAsync([Source(NewName())], default));

        var source = Source(NewName(), password: "pw");
        var archived = (await Users.GetOrCreateAsync(source, default)).User;
        Assert.True(archived.Archived);
        // A second call with the same source returns the same user and reports UserAlreadyExist.
        var again = await Users.GetOrCreateAsync(source, default);
        Assert.Equal((archived.Id, GetOrCreateUserResultType.UserAlreadyExist), (again.User.Id, again.ResultType));
    }

    [Fact]
    public async Task Concurrent_get_or_create_of_one_source_creates_one_member_within_the_licence()
    {
        await WithSeats(1000, async () =>
        {
            var source = Source(NewName(), password: "secret");

            var users = Users;
            // The barrier lets all four threads go at once. LongRunning gives each task its own
            // thread, so the four waits do not depend on free pool threads.
            using var start = new Barrier(4);
            // Every task uses the one UserService read above and blocks on .Result inside its own
            // thread.
            var results = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() =>
            {
                start.SignalAndWait();
                return users.GetOrCreateAsync(source, default).Result;
            }, TaskCreationOptions.LongRunning)));

            // Exactly one call reports UserCreated, and all four return that user's id.
            var created = Assert.Single(results, r => r.ResultType == GetOrCreateUserResultType.UserCreated).User;
            Assert.All(results, r => Assert.Equal(created.Id, r.User.Id));
            // With 1000 seats the new user is a full member, not archived, and the password is
            // stored hashed.
            Assert.False(created.Archived);
            Assert.True(Get<PasswordHasher>().VerifyPassword(created.Password, "secret"));
            var roles = await Get<ServerRoleDatabase>().GetServerRolesFromUserAsync(created.Id, default);
            Assert.Equal([ServerRoleDatabase.MemberRoleName], roles.Select(r => r.Name));
        });
    }

    [Fact]
    public async Task Deleting_or_deactivating_a_user_clears_what_belongs_to_them()
    {
        var user = Add();
        var other = Add();
        await using (var db = Context())
        {
            // The other user shares the team, so the check below can show that only the deleted
            // user's membership goes.
            db.Teams.Add(new Team { Members = [new() { UserId = user.Id }, new() { UserId = other.Id }] });
            db.Leaves.Add(new Leave { UserId = user.Id });
            db.AnnualLeaves.Add(new AnnualLeave { UserId = user.Id });
            db.Notifications.Add(new Notification { UserId = user.Id });
            db.ProductivityAssignments.Add(new ProductivityAssignment { CategoryOwnerUserId = user.Id });
            db.WorkTimeSettings.Add(new WorkTimeSettingsEntity { ServerUserId = user.Id });
            db.TimelineSegments.Add(new TimelineSegmentEntity { IUserId = user.Id, TimelineKey = "t", Tags = "" });
            await db.SaveChangesAsync();
        }
        await Get<ServerRoleDatabase>().AssignUserToUnassignedMemberServerRoleAsync(user, default);
        using (var updater = await host.Settings.GetUpdaterAsync([SettingsScopes.User(user.Id)], default))
        {
            updater.Set("Theme", "dark");
            await updater.CommitAsync(default);
        }

        // Delete only marks the user Deleted and keeps the row. RemoveAllUserReferences then
        // removes the row and every dependent row added above.
        await Users.Delete(user.Id, default);
        Assert.True((await Db.GetAsync(user.Id, default)).Deleted);
        await Users.RemoveAllUserReferences(user, default);

        Assert.Null(await Db.GetAsync(user.Id, default));
        await using var check = Context();
        // Of the two memberships, only the other user's is left.
        Assert.Equal([other.Id], check.TeamMembers.Where(m => m.UserId == user.Id || m.UserId == other.Id).Select(m => m.UserId));
        Assert.False(check.ServerRoleMembers.Any(m => m.UserId == user.Id));
        Assert.False(check.Leaves.Any(l => l.UserId == user.Id) || check.AnnualLeaves.Any(l => l.UserId == user.Id));
        Assert.False(check.Notifications.Any(n => n.UserId == user.Id));
        Assert.False(check.ProductivityAssignments.Any(a => a.CategoryOwnerUserId == user.Id));
        Assert.False(check.WorkTimeSettings.Any(w => w.ServerUserId == user.Id) || check.TimelineSegments.Any(t => t.IUserId == user.Id));
        // The user's own settings scope is emptied as well.
        using (var updater = await host.Settings.GetUpdaterAsync([SettingsScopes.User(user.Id)], default))
            Assert.Empty(updater.GetAllRootKeys());

        var deactivated = Add();
        await using (var db = Context())
        {
            db.WorkTimeSettings.Add(new WorkTimeSettingsEntity { ServerUserId = deactivated.Id });
            await db.SaveChangesAsync();
        }
        // Deactivating also marks the user Deleted, and it removes the work-time settings.
        await Users.DeactivateAsync(deactivated, default);
        Assert.True((await Db.GetAsync(deactivated.Id, default)).Deleted);
        Assert.False(Context().WorkTimeSettings.Any(w => w.ServerUserId == deactivated.Id));
    }

    [Fact]
    public async Task Deleting_twice_changes_nothing_more()
    {
        var user = Add();
        await Users.DeleteAsync(user.Id, default);
        Assert.True((await Db.GetAsync(user.Id, default)).Deleted);
        // The membership is added after the first delete, so it can show whether a repeated delete
        // runs the clean-up again.
        await using (var db = Context())
        {
            db.Teams.Add(new Team { Members = [new() { UserId = user.Id }] });
            await db.SaveChangesAsync();
        }

        // Both delete methods are called again on an already deleted user.
        await Users.DeleteAsync(user.Id, default);
        await Users.Delete(user.Id, default);

        // The membership added in between is still there, and the user stays marked Deleted.
        Assert.True(Context().TeamMembers.Any(m => m.UserId == user.Id));
        Assert.True((await Db.GetAsync(user.Id, default)).Deleted);
    }

    [Fact]
    public async Task Password_forget_reset_with_right_and_wrong_secret_and_hard_reset()
    {
        var user = Add();
        var hasher = Get<PasswordHasher>();

        // The with-expression adds the request date. The reset secret is stored encrypted.
        var forgotten = await Users.ForgetPasswordAsync(Source(user.Username, resetSecret: "reset") with { PasswordResetDate = DateTime.UtcNow }, default);
        Assert.Equal("reset", TripleDesCipher.Decrypt(forgotten.PasswordResetSecret));
        // A wrong reset secret returns null and changes nothing.
        Assert.Null(await Users.ResetPasswordAsync(Source(user.Username, "new", resetSecret: "wrong"), default));
        var reset = await Users.ResetPasswordAsync(Source(user.Username, "new", resetSecret: "reset"), default);
        Assert.True(hasher.VerifyPassword(reset.Password, "new"));
        // A successful reset stores the new password hashed and clears the secret.
        Assert.Null(reset.PasswordResetSecret);

        // A hard reset needs no secret. It sets the password and stores the source's token
        // encrypted.
        var hard = await Users.ResetPasswordHardAsync(Source(user.Username, "newer"), default);
        Assert.True(hasher.VerifyPassword(hard.Password, "newer"));
        Assert.Equal("token", TripleDesCipher.Decrypt(hard.Token));

        var locked = Add(u => { u.LockSecret = "secret"; return u; });
        // A user who has a lock secret gets null from ForgetPasswordAsync.
        Assert.Null(await Users.ForgetPasswordAsync(Source(locked.Username, resetSecret: "r") with { PasswordResetDate = DateTime.UtcNow }, default));
        // A source without a reset secret throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ForgetPasswordAsync(Source(user.Username), default));
    }

    [Fact]
    public async Task Expired_password_resets_are_cleared_after_one_day()
    {
        var now = DateTime.UtcNow;
        // Requests 23.9 and 24.1 hours old sit on either side of the one-day limit.
        var kept = Add(u => u.ForgetPassword("s", now.AddHours(-23.9)));
        var expired = Add(u => u.ForgetPassword("s", now.AddHours(-24.1)));

        // Only the reset older than one day loses its secret.
        await Users.RemoveAllExpiredPasswordResetsAsync(default);

        Assert.NotNull((await Db.GetAsync(kept.Id, default)).PasswordResetSecret);
        Assert.Null((await Db.GetAsync(expired.Id, default)).PasswordResetSecret);
    }

    [Fact]
    public async Task Unlock_lifts_a_future_licence_lock_only_over_the_limit_and_for_a_current_user()
    {
        // The lock lasts another hour, and a BlockTime row is added for the user.
        var user = Add(u => u.WithLockedUntil(DateTimeOffset.UtcNow.AddHours(1)));
        await using (var db = Context())
        {
            db.BlockTimes.Add(new BlockTime { UserId = user.Id });
            await db.SaveChangesAsync();
        }

        // Without a licence status no lock is lifted.
        Assert.NotNull((await Users.UnlockUserAsync(user, default)).LockedUntil);

        await WithSeats(1000, async () =>
        {
            // With seats but no signed-in user, unlocking throws and the stored lock stays.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Users.UnlockUserAsync(user, default));
            Assert.NotNull((await Db.GetAsync(user.Id, default)).LockedUntil);

            // Signed in as the first administrator, unlocking clears LockedUntil in the result and
            // in the database, and removes the user's BlockTime rows.
            SignIn(await Db.GetAsync(WebserverConstants.FirstAdminId, default));
            Assert.Null((await Users.UnlockUserAsync(user, default)).LockedUntil);
            Assert.Null((await Db.GetAsync(user.Id, default)).LockedUntil);
            Assert.False(Context().BlockTimes.Any(b => b.UserId == user.Id));
        });
    }

    [Fact]
    public async Task Locking_stores_the_lock_secret_and_the_user_is_refused_at_sign_in()
    {
        var user = Add(u => u.WithLockedUntil(DateTimeOffset.UtcNow.AddHours(1)));
        // The user is locked for another hour, so sign-in with the right password gets 403.
        using var client = host.Client(user.Username, "pw");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup")).StatusCode);

        // Locking stores the lock secret encrypted and leaves LockedUntil as it was.
        var locked = await Users.LockUserAsync(Source(user.Username, lockSecret: "lock"), default);

        Assert.Equal("lock", TripleDesCipher.Decrypt((await Db.GetAsync(user.Id, default)).LockSecret));
        Assert.Equal(user.LockedUntil, locked.LockedUntil);
        // Once the lock secret is stored, the same client gets 401 instead of 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/ui-api/setup")).StatusCode);
        // An unknown username gives null.
        Assert.Null(await Users.LockUserAsync(Source(NewName(), lockSecret: "lock"), default));
        // A source without a lock secret throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.LockUserAsync(Source(user.Username), default));
    }

    /// <summary>A directory that finds every name as the one account, with the one e-mail.</summary>
    sealed class FakeDirectory(string account, string email) : IWindowsUserFinder
    {
        /// <summary>
        /// Any name resolves to the same fixed security id and account.
        /// </summary>
        public WindowsUser Find(string username) => new("S-1-5-21-7", account);
        /// <summary>
        /// Lookups by security id never find a user.
        /// </summary>
        public WindowsUser FindBySecurityId(string securityIdentifier) => null;
        /// <summary>
        /// Reports success with the user's display name and the configured e-mail.
        /// </summary>
        public (bool, IWindowsUser, string) TryGetUserInfo(ServerUser user) => (true, new DirectoryUser(user.DisplayName, email, null, null), null);
        /// <summary>
        /// Throws, so a test fails if this overload is ever called.
        /// </summary>
        public bool TryGetUserInfo(IUserSource user, out IWindowsUser windowsUser, out string error) => throw new NotSupportedException();
        public Task UpdateEmailsToOtherUserInternalProfilesAsync(string username, string oldUsername, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    ILifetimeScope WithDirectory(string account, string email) =>
        scope.BeginLifetimeScope(b => b.RegisterInstance<IWindowsUserFinder>(new FakeDirectory(account, email)));

    [Fact]
    public async Task Duplicate_usernames_keep_the_first_user_of_the_directory_domain_and_rename_the_rest()
    {
        var name = NewName();
        // The same name in three forms, changed through Update: lower-case domain, the directory's
        // own form, and an upper-case name.
        var named = new[] { "dom\\" + name, "DOM\\" + name, "DOM\\" + name.ToUpper() }.Select(n => Add(u => u.Update(n, n, n, null))).ToArray();
        // The directory resolves every name to "DOM\" plus the lower-case name, which only
        // named[1] matches exactly.
        await using var directory = WithDirectory("DOM\\" + name, null);
        // The rename runs under Windows authentication, and the finally block sets ManicTime back.
        await SetGlobal("AuthenticationType", "Windows");
        try
        {
            await directory.Resolve<UserService>().RenameDuplicateUsernames(default);
        }
        finally
        {
            await SetGlobal("AuthenticationType", "ManicTime");
        }

        // The exact match keeps its name. The others get "_old", then "_old1", in id order.
        Assert.Equal([named[0].Username + "_old", named[1].Username, named[2].Username + "_old1"],
            (await Db.GetUsersAsync(default, named.Select(u => u.Id).ToArray())).OrderBy(u => u.Id).Select(u => u.Username));
    }

    [Fact]
    public async Task Directory_sync_adds_a_new_email_and_gives_it_to_the_users_notification_account()
    {
        var user = Add();
        var email = NewName();
        EmailAccountEntry primary;
        await using (var db = Context())
        {
            // Saved before the settings row is added, so primary.Key is read after the account row
            // is stored.
            primary = db.EmailAccounts.Add(new EmailAccountEntry { UserId = user.Id, Value = "old@example.com", IsPrimary = true }).Entity;
            await db.SaveChangesAsync();
            db.AutomaticNotificationsSettings.Add(new AutomaticNotificationsSettings { UserId = user.Id, EmailAccountId = primary.Key });
            await db.SaveChangesAsync();
        }
        await using var directory = WithDirectory(null, email);

        // The directory reports the new e-mail for the user.
        await directory.Resolve<UserService>().UpdateUserDetailsFromActiveDirectoryAsync([user], default);

        await using var check = Context();
        // Afterwards both of the user's account rows hold the directory e-mail.
        Assert.Equal([email, email], check.EmailAccounts.Where(a => a.UserId == user.Id).Select(a => a.Value));
        // The notification setting still points at the primary account and belongs to the same
        // user.
        Assert.Equal([user.Id], check.AutomaticNotificationsSettings.Where(s => s.EmailAccountId == primary.Key).Select(s => s.UserId));
    }

    [Fact]
    public async Task Change_email_set_mail_error_and_primary_team()
    {
        var user = Add(u => { u.LockSecret = "secret"; return u; });

        // Changing the e-mail changes the username and the user key too. The password stays, and
        // the token is replaced.
        await Users.ChangeUserEmailAsync(user.Id, "changed@example.com", default);
        await Users.SetMailErrorAsync(user.Id, "bounced", default);
        await Users.SetPrimaryTeamAsync(user.Id, 7, default);

        var changed = await Db.GetAsync(user.Id, default);
        // All three changes are read back from one fresh read of the user.
        Assert.Equal(("changed@example.com", "changed@example.com", "bounced", 7), (changed.Username, changed.UserKey, changed.MailError, changed.PrimaryTeamId));
        Assert.Equal(user.Password, changed.Password);
        Assert.NotEqual(user.Token, changed.Token);
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(-1, "x@example.com", default));
        // A user added without a lock secret, unlike the one above, makes SetMailErrorAsync throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(Add().Id, "bounced", default));
        // For an unknown id, SetPrimaryTeamAsync returns null rather than throwing.
        Assert.Null(await Users.SetPrimaryTeamAsync(-1, 7, default));
    }

    [Fact]
    public async Task Allowed_operations_depend_on_who_asks_and_on_the_licence_limit()
    {
        var admin = await Db.GetAsync(WebserverConstants.FirstAdminId, default);
        var (user, other) = (Add(), Add());
        var fullAdmin = Add(u => { u.IsAdministrator = UserRole.FullAdministration; return u; });
        var deleted = Add(u => u.Delete());

        // Asked by an ordinary user about an ordinary user, the editing operations are allowed.
        // About a full administrator, none of them are.
        var byOther = await Users.GetAllowedOperationsAsync([user, fullAdmin], other.Id, default);
        Assert.Superset(new HashSet<Op> { Op.EDIT_USER_DETAILS, Op.RESET_PASSWORD, Op.MAKE_ADMIN, Op.DEACTIVATE }, byOther[user.Id].ToHashSet());
        // With no seats, invitations are not offered.
        Assert.DoesNotContain(Op.CREATE_INVITATION, byOther[user.Id]);
        // None of the three editing operations is allowed on the full administrator.
        Assert.False(byOther[fullAdmin.Id].Overlaps([Op.EDIT_USER_DETAILS, Op.RESET_PASSWORD, Op.DEACTIVATE]));
        // The first administrator asking about an ordinary user gets change password, log out and
        // delete, but not reset password in this list.
        var byFirstAdmin = await Get<IUserService>().GetAllowedOperationsAsync(user, admin.Id);
        Assert.Superset(new HashSet<Op> { Op.CHANGE_PASSWORD, Op.LOG_OUT, Op.DELETE }, byFirstAdmin.ToHashSet());
        Assert.DoesNotContain(Op.RESET_PASSWORD, byFirstAdmin);

        // The single-operation check still allows reset password here, and lets the first
        // administrator edit a full administrator, which an ordinary user may not.
        Assert.True(await Users.CheckAllowedOptionsForUser(admin.Id, user, Op.RESET_PASSWORD));
        Assert.True(await Users.CheckAllowedOptionsForUser(admin.Id, fullAdmin, Op.EDIT_USER_DETAILS));
        Assert.False(await Users.CheckAllowedOptionsForUser(other.Id, fullAdmin, Op.EDIT_USER_DETAILS));
        Assert.Contains(Op.CHANGE_PASSWORD, (await Users.GetUsersAllowedOperations([user], user.Id, default))[user.Id]);
        // A deleted user cannot be reactivated while there are no seats.
        Assert.False(await Users.CheckAllowedOptionsForUser(admin.Id, deleted, Op.REACTIVATE));

        // With room under the limit, reactivation and invitations are offered, and deactivation is
        // not.
        await WithSeats(1000, async () =>
        {
            Assert.True(await Users.CheckAllowedOptionsForUser(admin.Id, deleted, Op.REACTIVATE));
            var withRoom = (await Users.GetAllowedOperationsAsync([user], other.Id, default))[user.Id];
            Assert.Contains(Op.CREATE_INVITATION, withRoom);
            Assert.DoesNotContain(Op.DEACTIVATE, withRoom);
        });
    }

    [Fact]
    public async Task Visible_users_are_everyone_with_ViewUsers_else_team_members_and_self_and_only_self_with_multitenancy()
    {
        var (me, mate, stranger) = (Add(), Add(), Add());
        await using (var db = Context())
        {
            db.Teams.Add(new Team { Members = [new() { UserId = me.Id }, new() { UserId = mate.Id }] });
            await db.SaveChangesAsync();
        }
        var checker = Get<VisibleUsersChecker>();
        // The stranger shares no team with the signed-in user.
        int[] ids = [me.Id, mate.Id, stranger.Id];
        SignIn(me);

        // Without a grant, only the user and team mates are visible.
        Assert.Equal([me.Id, mate.Id], (await checker.GetUsersVisibleToCurrentUserAsync(ids)).Select(u => u.Id).Order());
        // ViewUsers makes every requested user visible.
        SignIn(me, new AuthorizationToken(Operation.ViewUsers));
        Assert.Equal(ids, (await checker.GetUsersVisibleToCurrentUserAsync(ids)).Select(u => u.Id).Order());
        // With multitenancy on, only the user is visible, even with ViewUsers. The finally block
        // switches it off again.
        await SetGlobal("MultitenancyEnabled", true);
        try
        {
            Assert.Equal([me.Id], (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(u => u.Id));
        }
        finally
        {
            await SetGlobal("MultitenancyEnabled", false);
        }
    }
}
