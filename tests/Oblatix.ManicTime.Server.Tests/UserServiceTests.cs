/*
 * Runs the user service against a whole server built by ServerFactory from key/value settings, so
 * each test first calls Start or StartWithDirectory to make the factory and one
 * dependency-injection scope. Every later service lookup goes through that scope. Helpers write
 * users and rows straight into the stores, bypassing the service, and then check what the service
 * leaves behind. Some outcomes change once a trial licence is written, so several tests assert
 * before and after TrialAsync. Dispose ends the scope and then the factory that owns it.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Server.Settings.CustomWorkTimeSettings;

namespace Oblatix.ManicTime.Server.Tests;

/// <summary>The user service resolved from the running program's container.</summary>
public class UserServiceTests : IDisposable
{
    /// <summary>
    /// Both fields stay null until Start runs, so a test that touches Service, Users or Db before
    /// calling Start or StartWithDirectory fails on the null scope.
    /// </summary>
    private ServerFactory _factory = null!;
    private IServiceScope _scope = null!;

    /// <summary>
    /// GetRequiredService throws if the type is not registered, and each property below resolves
    /// again on every access rather than caching an instance.
    /// </summary>
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    private UserService Service => Get<UserService>();
    private IUserDatabase Users => Get<IUserDatabase>();
    private DbConnections Db => Get<DbConnections>();

    /// <summary>
    /// The settings go to ServerFactory as (key, value) pairs, and calling Start() with none builds
    /// the server with its default settings.
    /// </summary>
    private void Start(params (string, string)[] settings)
    {
        _factory = new ServerFactory(settings);
        _scope = _factory.Services.CreateScope();
    }

    /// <summary>A directory of two users, CORP\ann (S-1) and CORP\bob (S-2), with Windows sign-in.</summary>
    private void StartWithDirectory()
    {
        // GetTempFileName creates an empty file, which is then overwritten with a JSON array of
        // the two directory entries.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(new[]
        {
            new WindowsUserSource("CORP", "ann", "S-1", "Ann", "Smith"), new WindowsUserSource("CORP", "bob", "S-2", "Bob", "Jones")
        }));
        // The server reads its directory users from this file, which is why the Windows user tests
        // can resolve "CORP\ann" to "Ann Smith".
        Start(("AuthenticationType", "Windows"), ("DirectoryFile", file));
    }

    public void Dispose()
    {
        // The scope is disposed first because its provider comes from the factory's Services.
        _scope.Dispose();
        _factory.Dispose();
    }

    /// <summary>
    /// Argument positions are name, display name "Ann", password, token, cookie, lock secret and
    /// reset secret. The default lock secret "lock" matches the one CreateUserAsync stores, so a
    /// default Account unlocks the account.
    /// </summary>
    private static ManicTimeUser Account(string name = "ann@example.com", string? lockSecret = "lock", string? password = null, string? token = null,
        string? cookie = null, string? reset = null) => new(name, "Ann", password, token, cookie, lockSecret, reset);

    /// <summary>
    /// The user is written to the database without going through the service, and both key and
    /// username become "u" plus the id, e.g. 101 gives "u101".
    /// </summary>
    private Task<ServerUser> AddAsync(int id, string name = "", bool archived = false) =>
        Users.SaveAsync(new ServerUser { UserId = id, UserKey = $"u{id}", Username = $"u{id}", Name = name, Archived = archived }, default);

    /// <summary>
    /// Writing the trial licence is what raises the seat limit and changes expiry dates in the
    /// tests that call this midway.
    /// </summary>
    private Task TrialAsync() => Get<LicenseWriter>().WriteLicenseAsync(LicenseRecord.TrialLicense, default);

    /// <summary>A row of the user's in every store the removal jobs name.</summary>
    private async Task SeedAsync(ServerUser user)
    {
        // Most rows are keyed by the bare id and hold it as UserId, so AssertGone can find them by
        // id.
        var id = user.UserId;
        foreach (var collection in new[] { "Leaves", "Notifications", "TagAssignments", "TagAssignmentCache", "CurrentTimestamps", "AutotaggingCommonRuleSetters", "AutotaggingRuleTests" })
            await Db.SaveAsync(collection, $"{id}", new { UserId = id });
        await Db.SaveAsync("ServerRoles", $"r{id}", new ServerRole($"r{id}", [id]));
        await Db.SaveAsync("Timelines", $"t{id}", new Timeline { TimelineKey = $"t{id}", OwnerId = id });
        // This row carries only the user's name and no id, so AssertGone can detect it only
        // through the name match.
        await Db.SaveAsync("TagCombinationLists", $"{id}", new { UserName = user.Name });
        await Db.SaveAsync("AnnualLeaves", $"{id}/2025", new AnnualLeave(new(id, 2025), 20));
        // Team key and member id are id * 7, e.g. 101 gives 707. The row then still contains the
        // user id 101, which AssertGone looks for.
        await Db.SaveAsync("Teams", $"{id * 7}", new Team(id * 7, "Team", [new TeamMember(id * 7, id, user.Name)]));
        // An empty screenshot folder named by the id lets the delete tests check that the folder
        // is removed.
        Directory.CreateDirectory(Path.Combine(_factory.DataDir, "Screenshots", $"{id}"));
    }

    private void AssertGone(ServerUser user, params string[] collections)
    {
        // Each row is serialised to compact JSON and prefixed with its collection name. The regex
        // then flags the id as a whole word or the name anywhere: for id 101, "UserId":101 matches
        // while 1011 does not. The name goes into the pattern unescaped and is matched
        // case-sensitively.
        foreach (var collection in collections)
            Assert.DoesNotContain(Db.GetAllAsync<JToken>(collection).Result.Select(r => collection + r.ToString(Formatting.None)), row => Regex.IsMatch(row, $@"\b{user.UserId}\b|{user.Name}"));
    }

    [Fact]
    public async Task CreateUserAsync_makes_locked_accounts_archived_past_the_seat_limit_and_refuses_bad_input()
    {
        Start();
        // With no licence written, the first account is stored with its lock secret encrypted and
        // is not archived.
        var first = await Service.CreateUserAsync(Service.CreateUserSource("ann@example.com", "Ann", lockSecret: "lock"), default);
        Assert.Equal(("lock", false), (TripleDesCipher.Decrypt(first.LockSecret!), first.Archived));
        // The second account, which is also locked, comes back archived because it is past the
        // seat limit.
        Assert.True((await Service.CreateUserAsync(Service.CreateUserSource("bob@example.com", lockSecret: "lock"), default)).Archived);
        // An account with no lock secret is refused, and so is a name that is not an email
        // address.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.CreateUserAsync(Service.CreateUserSource("cy@example.com"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => Service.CreateUserAsync(Service.CreateUserSource("not an email", lockSecret: "lock"), default));
    }

    [Fact]
    public async Task GetAsync_and_GetOrCreateUserAsync_find_accounts_and_create_directory_users()
    {
        Start();
        var ann = await Service.CreateUserAsync(Account(), default);
        Assert.Equal(ann.UserId, (await Service.GetAsync(Account("Ann@Example.com"), default)).UserId);
        Assert.Equal((ann.UserId, true), ((await Service.GetOrCreateUserAsync(Account(), default)).User.UserId, true));
        Assert.True((await Service.GetOrCreateUserAsync(Account(), default)).Existing);
        // For an account name that is not stored, GetOrCreateUserAsync throws instead of creating
        // the user.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Service.GetOrCreateUserAsync(Account("nobody@example.com"), default));

        await TrialAsync();
        // A directory user is created once the trial licence exists. Its key is the SID, its
        // username is the account name, and its name joins first and last name.
        var created = await Service.GetOrCreateUserAsync(new WindowsUserSource("CORP", "bob", "S-2", "Bob", "Jones"), default);
        Assert.Equal(("Windows", "S-2", "bob", "Bob Jones", false, false), (created.User.UserType, created.User.UserKey, created.User.Username, created.User.Name, created.User.Archived, created.Existing));
    }

    [Fact]
    public async Task Lock_and_unlock_need_the_lock_secret()
    {
        Start();
        await Service.CreateUserAsync(Account(), default);
        // A wrong lock secret yields null, not an exception.
        Assert.Null(await Service.UnlockUserAsync(Account(lockSecret: "wrong", password: "pw", token: "t", cookie: "c"), default));
        var unlocked = await Service.UnlockUserAsync(Account(password: "pw", token: "t", cookie: "c"), default);
        // Unlocking clears the lock secret and stores token and cookie encrypted, and the password
        // is not kept as the plain text given.
        Assert.Equal((null, "t", "c"), (unlocked.LockSecret, TripleDesCipher.Decrypt(unlocked.Token!), TripleDesCipher.Decrypt(unlocked.CookieSecret!)));
        Assert.NotEqual("pw", unlocked.Password);
        Assert.Equal("again", TripleDesCipher.Decrypt((await Service.LockUserAsync(Account(lockSecret: "again"), default)).LockSecret!));
        // Locking requires a lock secret, so a null one throws.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.LockUserAsync(Account(lockSecret: null), default));
    }

    [Fact]
    public async Task Forgotten_passwords_reset_with_the_reset_secret_and_hard_resets_need_none()
    {
        Start();
        await Service.CreateUserAsync(Account(), default);
        // The forget request carries reset secret "reset" and the current time as its date.
        var forget = new ManicTimeUser("ann@example.com", null, null, null, null, null, "reset") { PasswordResetDate = DateTime.Now };
        // While the account is still locked, the request is answered with null.
        Assert.Null(await Service.ForgetPasswordAsync(forget, default));
        await Service.UnlockUserAsync(Account(password: "pw", token: "t", cookie: "c"), default);
        Assert.Equal("reset", TripleDesCipher.Decrypt((await Service.ForgetPasswordAsync(forget, default)).PasswordResetSecret!));

        // A wrong reset secret yields null. The right one clears the stored reset secret and saves
        // the new token.
        Assert.Null(await Service.ResetPasswordAsync(Account(lockSecret: null, password: "new", token: "t2", cookie: "c2", reset: "wrong"), default));
        var reset = await Service.ResetPasswordAsync(Account(lockSecret: null, password: "new", token: "t2", cookie: "c2", reset: "reset"), default);
        Assert.Equal((null, "t2"), (reset.PasswordResetSecret, TripleDesCipher.Decrypt(reset.Token!)));
        // A hard reset takes no reset secret, and its password value differs from the one set by
        // the normal reset.
        var hard = await Service.ResetPasswordHardAsync(Account(lockSecret: null, password: "hard", token: "t3", cookie: "c3"), default);
        Assert.Equal("t3", TripleDesCipher.Decrypt(hard.Token!));
        Assert.NotEqual(reset.Password, hard.Password);
    }

    [Fact]
    public async Task Email_change_and_mail_error_are_saved_for_accounts()
    {
        Start();
        var ann = await Service.CreateUserAsync(Account(), default);
        await Service.SetMailErrorAsync(ann.UserId, "bounced", default);
        // The new email replaces both username and key.
        await Service.ChangeUserEmailAsync(ann.UserId, "new@example.com", default);
        var changed = (await Users.GetByIdOrNullAsync(ann.UserId, default))!;
        Assert.Equal(("new@example.com", "new@example.com", "bounced"), (changed.Username, changed.UserKey, changed.MailError));
        Assert.NotNull(changed.Token);
        // An unknown id throws NotFoundException when changing the email, and ArgumentException
        // when the mail error is null.
        await Assert.ThrowsAsync<NotFoundException>(() => Service.ChangeUserEmailAsync(99, "x@example.com", default));
        await Assert.ThrowsAsync<ArgumentException>(() => Service.SetMailErrorAsync(99, null, default));
    }

    [Fact]
    public async Task Expired_and_undated_password_resets_are_cleared()
    {
        Start();
        // Reset dates are two days ago, missing, and now. Only the current one survives the
        // cleanup.
        foreach (var (name, date) in new[] { ("old", DateTime.Now.AddDays(-2)), ("undated", (DateTime?)null), ("fresh", DateTime.Now) })
            await Users.SaveAsync(new ServerUser { Username = name, UserKey = name, PasswordResetSecret = "s", PasswordResetDate = date }, default);
        await Service.RemoveAllExpiredPasswordResetsAsync();
        Assert.Equal(["fresh"], (await Users.GetAllAsync(default)).Where(u => u.PasswordResetSecret != null).Select(u => u.Username));
    }

    [Fact]
    public async Task DeleteAsync_and_Delete_remove_the_users_rows_from_the_stores_they_name()
    {
        Start();
        var (ann, bob) = (await AddAsync(101, "ann"), await AddAsync(303, "bob"));
        await SeedAsync(ann);
        await SeedAsync(bob);

        // Each delete call is checked against its own list of collections, and both calls remove
        // the user's screenshot folder.
        await Service.DeleteAsync(ann.UserId, default);
        AssertGone(ann, "ServerRoles", "Leaves", "Timelines", "TagAssignments", "TagAssignmentCache", "CurrentTimestamps", "AutotaggingCommonRuleSetters",
            "AutotaggingRuleTests", "TagCombinationLists", "AnnualLeaves");
        Assert.False(Directory.Exists(Path.Combine(_factory.DataDir, "Screenshots", "101")));

        await Service.Delete(bob.UserId, default);
        AssertGone(bob, "Users", "Timelines", "ServerRoles", "Leaves", "Notifications", "AnnualLeaves", "Teams");
        Assert.False(Directory.Exists(Path.Combine(_factory.DataDir, "Screenshots", "303")));
    }

    [Fact]
    public async Task Deactivation_keeps_one_active_user_and_removes_references()
    {
        Start();
        var ann = await AddAsync(101, "ann");
        // Deactivation is refused with LastActiveUserException while the user is the only one.
        await Assert.ThrowsAsync<LastActiveUserException>(() => Service.DeactivateAsync(ann, default));

        var bob = await AddAsync(303, "bob");
        await SeedAsync(bob);
        // With a second user present, deactivation marks bob as Deleted rather than removing his
        // row, and drops his timelines, leaves and team membership.
        await Service.DeactivateAsync(bob, default);
        Assert.True((await Users.GetByIdOrNullAsync(bob.UserId, default))!.Deleted);
        AssertGone(bob, "Timelines", "Leaves", "Teams");

        // DeactivateUserAsync returns the updated user, whose Deleted flag is set.
        Assert.True((await Service.DeactivateUserAsync(await AddAsync(505), default))!.Deleted);
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferencesAsync_removes_team_members_and_access_rights_of_missing_users()
    {
        Start();
        await AddAsync(101);
        // User 999 is never stored, so its team member and access right count as references of a
        // missing user.
        await Db.SaveAsync("Teams", "1", new Team(1, "Team", [new TeamMember(1, 101, "ann"), new TeamMember(2, 999, "gone")]));
        foreach (var right in new[] { new TagAccessRight(1, 101, null, 5, "Read"), new TagAccessRight(2, 999, null, 5, "Read"), new TagAccessRight(3, null, 77, 5, "Read") })
            await Db.SaveAsync("TagAccessRights", $"{right.Id}", right);

        await Service.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Equal([101], (await Get<TeamDatabase>().GetAllTeamUsers(default)).Select(m => m.UserId));
        // Right 3 has no user id and is removed too, so only the right of stored user 101 remains.
        Assert.Equal([1], (await TagAccessRightDatabase.GetAllAsync(default)).Select(r => r.Id));
    }

    [Fact]
    public async Task User_timelines_and_custom_work_times_are_cleared_for_that_user_only()
    {
        Start();
        await SeedAsync(await AddAsync(101));
        await SeedAsync(await AddAsync(303));
        using (var updater = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            // Work time "A" lists only user 101 and "B" only user 303. The updater's changes are
            // saved only by CommitAsync.
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime("A", [101]), new CustomWorkTime("B", [303])]);
            await updater.CommitAsync(default);
        }

        await Service.DeleteAllUserTimelinesAsync(101, default);
        await Service.ClearAllUserCustomWorkTimesAsync(101, default);
        // Only user 303's seeded timeline remains, and the work time that listed just user 101 is
        // gone.
        Assert.Equal(["t303"], (await Get<ITimelineService>().GetTimelinesAsync(default)).Select(t => t.TimelineKey));
        using var check = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        Assert.Equal(["B"], check.GetWorkTimeCustomWorkTime().Select(w => w.Name));
    }

    [Fact]
    public async Task Names_come_from_the_directory()
    {
        StartWithDirectory();
        // Both users start with the name "old" and a source of "CORP\" plus the username, which
        // the directory file resolves.
        ServerUser User(string name, string sid) => new() { UserType = "Windows", UserKey = sid, Username = name, Name = "old", UserSourceInfo = $"CORP\\{name}" };
        var (ann, bob) = (await Users.SaveAsync(User("ann", "S-1"), default), await Users.SaveAsync(User("bob", "S-2"), default));

        await Service.UpdateNameFromActiveDirectoryAsync(ann, default);
        await Service.UpdateNamesFromActiveDirectoryAsync([bob], default);
        Assert.Equal(["Ann Smith", "Bob Jones"], (await Users.GetAllAsync(default)).Select(u => u.Name));
    }

    [Fact]
    public async Task Duplicate_user_names_are_renamed()
    {
        StartWithDirectory();
        // The first three usernames differ only in case and share one source. The last two share
        // the name "Same" but point at different directory accounts.
        foreach (var (name, info) in new[] { ("ANN", "CORP\\x"), ("ann", "CORP\\x"), ("Ann", "CORP\\x"), ("a", "CORP\\ann"), ("b", "CORP\\bob") })
            await Users.SaveAsync(new ServerUser { UserType = "Windows", UserKey = name, Username = name, Name = name.Length == 1 ? "Same" : name, UserSourceInfo = info }, default);

        await Service.RenameDuplicateUsernames(default);
        // "ann" keeps its name while the other case variants get "_old", then "_old1", appended.
        Assert.Equal(["ANN_old", "ann", "Ann_old1", "a", "b"], (await Users.GetAllAsync(default)).Select(u => u.Username));
        await Service.RenameDuplicateUsernamesAsync(default);
        // Skip(3) relies on GetAllAsync returning users in insertion order, so the two "Same"
        // users now carry their directory names.
        Assert.Equal(["Ann Smith", "Bob Jones"], (await Users.GetAllAsync(default)).Skip(3).Select(u => u.Name));
    }

    [Fact]
    public async Task GetOrCreateUsersAsync_stamps_the_free_version_expiry_from_the_licence()
    {
        Start();
        var days = ManicTimeLicenseDefaults.Instance.TrialDays;
        var ann = await Service.CreateUserAsync(Account(), default);
        // Without a licence, the free version expires TrialDays after the account was created.
        Assert.Equal(ann.Created.AddDays(days), (await Service.GetOrCreateUsersAsync([Account()], default)).Single().FreeVersionExpiration);

        await TrialAsync();
        var trial = Get<LicenseReader>().Read()!;
        // With the trial licence, expiry counts twice TrialDays from the licence's creation.
        Assert.Equal(trial.Created.AddDays(2 * days), (await Service.GetOrCreateUsersAsync([Account()], default)).Single().FreeVersionExpiration);
    }

    [Fact]
    public async Task Allowed_operations_and_seats_follow_the_users_and_the_licence()
    {
        Start();
        var (admin, ann, archived) = (await AddAsync(101), await AddAsync(303), await AddAsync(505, archived: true));
        // Three stored users exceed the seat limit that applies without a licence.
        Assert.False(await Service.IsUserCountBelowLicenseLimitAsync());
        var operations = await Service.GetAllowedOperationsAsync([admin, ann], 101);
        // For their own row, acting user 101 may only change email and reset password, and the
        // list is sorted before comparing.
        Assert.Equal([ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword], operations[101].Order());
        Assert.Contains(ServerUserOperation.Deactivate, operations[303]);
        // Through the single-user IUserService overload, ann's operations exclude Deactivate,
        // unlike the list overload above.
        Assert.DoesNotContain(ServerUserOperation.Deactivate, await ((IUserService)Service).GetAllowedOperationsAsync(ann, 101));
        Assert.False(await Service.CheckAllowedOperationsAsync(admin, 101, ServerUserOperation.Delete));
        // The archived user cannot be activated until the trial licence frees a seat.
        Assert.DoesNotContain(ServerUserOperation.Activate, (await Service.GetOperationsAllowedForUsersAsync([archived], 101, default))[505]);

        await TrialAsync();
        Assert.True(await Service.IsEnoughSpaceToAddNewUserAsync(default));
        Assert.Contains(ServerUserOperation.Activate, (await Service.GetOperationsAllowedForUsersAsync([archived], 101, default))[505]);
        Assert.True(await Service.CheckAllowedOperationAsync(101, ann, ServerUserOperation.Delete, default));
    }

    [Fact]
    public async Task ErrorHelper_names_the_timeline_its_owner_device_and_schema()
    {
        Start();
        await AddAsync(101, "Ann");
        await Db.SaveAsync("Timelines", "t1", new Timeline { TimelineKey = "t1", OwnerId = 101, DeviceName = "PC", Schema = new(new("Tags")) });
        var helper = Get<ErrorHelper>();
        // The message lists timeline key, owner name, device and schema name, followed by the
        // exception text.
        Assert.StartsWith("Error on timeline t1, Ann, PC, Tags. System.Exception: x", await helper.CreateTimelineErrorMessageAsync(new Exception("x"), "t1", default));
        // For a key with no stored timeline, only the key is named.
        Assert.StartsWith("Error on timeline none. System.Exception", await helper.CreateTimelineErrorMessageAsync(new Exception("x"), "none", default));
    }
}
