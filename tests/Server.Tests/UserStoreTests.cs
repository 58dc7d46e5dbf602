/*
 * Checks the user store end to end against a real database and checks the password hasher. Each
 * database test gets its own store from NewDatabaseAsync, so tests share no rows. Users are saved
 * through SaveAsync and read back by key, id, username, email and filtered queries. Later saves on
 * a returned user act as updates.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class UserStoreTests
{
    /// <summary>
    /// Writes settings into a fresh temp directory and starts the storage configuration service
    /// before returning the store, so the store is prepared before first use.
    /// </summary>
    private static async Task<UserDatabase> NewDatabaseAsync()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settingsPath = Path.Combine(dir, "ServerSettings.json");
        // The data path is serialized rather than concatenated so backslashes in Windows paths
        // become valid JSON escapes.
        File.WriteAllText(settingsPath, "{\"AuthenticationType\": \"ManicTime\", \"DataDir\": " + System.Text.Json.JsonSerializer.Serialize(Path.Combine(dir, "Data")) + "}");
        var settings = new GlobalAppSettings(settingsPath);
        DatabaseContext Factory() => new(settings);
        await new StorageConfigurationStartupService(Factory).StartAsync(default);
        return new UserDatabase(Factory);
    }

    private static ServerUser Local(string username) => ServerUser.CreateNew("ManicTime", username.ToLower(), username, username, username + "@example.com");

    [Fact]
    public async Task Saved_user_is_found_by_type_and_key_id_username_and_email()
    {
        var db = await NewDatabaseAsync();
        var saved = await db.SaveAsync(Local("Ann"), default);

        var byKey = Assert.Single(await db.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "ann"), default));
        Assert.Equal(saved.Id, byKey.Id);
        Assert.Equal("Ann", (await db.GetAsync(saved.Id, default)).Username);
        Assert.Equal(saved.Id, await db.GetUserIdByUsernameAsync("Ann", default));
        Assert.Equal(saved.Id, (await db.GetByEmailAsync("Ann@example.com", default)).Id);
        Assert.Null(await db.GetByUsernameAsync("nobody", default));

        // Saving the changed copy updates the existing row; the single-user check below proves no
        // second row was inserted.
        await db.SaveAsync(byKey.SetMailError("bounced"), default);
        Assert.Equal("bounced", (await db.GetAsync(saved.Id, default)).MailError);
        Assert.Single(await db.GetAllUsersAsync(default));
    }

    [Fact]
    public async Task Archived_and_deleted_users_are_left_out_unless_asked_for()
    {
        var db = await NewDatabaseAsync();
        var active = await db.SaveAsync(Local("a"), default);
        var archived = await db.SaveAsync(Local("b").Archive(), default);
        var deleted = await db.SaveAsync(Local("c"), default);
        await db.SaveAsync(deleted.Delete(), default);

        // Sorting the ids makes the comparisons independent of the order in which queries return
        // rows.
        int[] Ids(ServerUser[] users) => users.Select(u => u.Id).Order().ToArray();
        Assert.Equal([active.Id], Ids(await db.GetAsync(UserDatabaseQuery.All, default)));
        Assert.Equal([active.Id, archived.Id], Ids(await db.GetAsync(UserDatabaseQuery.All with { IncludeArchived = true }, default)));
        Assert.Equal([active.Id, deleted.Id], Ids(await db.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default)));
        // An explicit id filter still drops deleted users, while the direct lookup by id below
        // still returns them.
        Assert.Empty(await db.GetAsync(UserDatabaseQuery.All.WithUserIds(deleted.Id), default));
        Assert.True((await db.GetAsync(deleted.Id, default)).IsDeleted);
        Assert.Equal(3, (await db.GetAllAsync(default)).Count());
    }

    [Fact]
    public async Task Duplicate_usernames_are_found_ignoring_case_and_a_rename_sticks()
    {
        var db = await NewDatabaseAsync();
        await db.SaveAsync(Local("Bob"), default);
        // Both users get key "bob" and differ only in username case.
        await db.SaveAsync(Local("bob"), default);
        await db.SaveAsync(Local("Carl"), default);

        // Ordinal ordering puts "Bob" before "bob" because uppercase letters have lower code
        // points.
        var duplicates = (await db.GetDuplicateUsernamesAsync(default)).Select(u => u.Username).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(["Bob", "bob"], duplicates);

        await db.RenameUsernameAsync("bob", "bob_old", default);
        Assert.NotNull(await db.GetByUsernameAsync("bob_old", default));
        Assert.Empty(await db.GetDuplicateUsernamesAsync(default));
    }

    [Fact]
    public void Hasher_verifies_the_right_password_and_rejects_a_wrong_one()
    {
        var hasher = new PasswordHasher();
        var hash = hasher.HashPassword("s3cret");
        Assert.NotEqual("s3cret", hash);
        Assert.True(hasher.VerifyPassword(hash, "s3cret"));
        Assert.False(hasher.VerifyPassword(hash, "S3cret"));
    }
}
