/*
 * Static helpers that each remove every row of one per-user table whose UserId column equals the
 * given id, by handing the table and column names to DbConnections.DeleteWhereStaticAsync.
 * Parameter order differs between helpers: some take the token first and some take the user id
 * first.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server;

// Per-user rows (with a UserId) that the user service removes with the user.

public static class TagAssignmentDatabase
{
    /// <summary>
    /// Takes the token before the user id, like TagAssignmentCacheDatabase and
    /// AutotaggingRuleTestDatabase.
    /// </summary>
    public static Task DeleteTagAssignmentsForUserAsync(CancellationToken cancellationToken, int userId) =>
        DbConnections.DeleteWhereStaticAsync("TagAssignments", "UserId", userId);
}

public static class TagAssignmentCacheDatabase
{
    public static Task DeleteTagAssignmentForUserAsync(CancellationToken cancellationToken, int userId) =>
        DbConnections.DeleteWhereStaticAsync("TagAssignmentCache", "UserId", userId);
}

public static class CurrentTimestampDatabase
{
    public static Task DeleteForUserAsync(int userId, CancellationToken cancellationToken) =>
        DbConnections.DeleteWhereStaticAsync("CurrentTimestamps", "UserId", userId);
}

public static class AutotaggingCommonRuleSetterDatabase
{
    public static Task DeleteRulesForUserAsync(int userId, CancellationToken cancellationToken) =>
        DbConnections.DeleteWhereStaticAsync("AutotaggingCommonRuleSetters", "UserId", userId);
}

public static class AutotaggingRuleTestDatabase
{
    public static Task DeleteForUserAsync(CancellationToken cancellationToken, int userId) =>
        DbConnections.DeleteWhereStaticAsync("AutotaggingRuleTests", "UserId", userId);
}
