/*
 * Gathers security helpers: password hashing, random tokens, static access to tag access rights
 * and an async-local current user context. The tag access right store opens its own connection on
 * each call. UserContextScopeFactory sets a context for a block and puts the earlier one back when
 * the scope is disposed, so scopes should be disposed innermost first.
 */
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.MultiTenancy;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>PBKDF2 (SHA-256) with a random salt, stored as salt.hash in Base64.</summary>
public class PasswordHasher
{
    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // 100,000 iterations give a 32-byte hash. The 16-byte salt and the hash encode to 24 and
        // 44 Base64 characters, so the stored text is 69 characters counting the dot.
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return $"{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes become 64 uppercase hex characters.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

public record TagAccessRight(int Id, int? UserId, int? TeamId, int TagId, string? Right);

public static class TagAccessRightDatabase
{
    private const string Collection = "TagAccessRights";

    public static async Task<TagAccessRight[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using var db = new DbConnections();
        return await db.GetAllAsync<TagAccessRight>(Collection, cancellationToken).ConfigureAwait(false);
    }

    public static async Task RemoveAsync(CancellationToken cancellationToken, int tagAccessRightId)
    {
        using var db = new DbConnections();
        // Rows are keyed by the id's decimal text.
        await db.DeleteAsync(Collection, tagAccessRightId.ToString(), cancellationToken).ConfigureAwait(false);
    }
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext? userContext);

    Task<IDisposable> CreateLocalImpersonationOfManicTimeServerAsync();
}

/// <summary>The user context that work runs under, for the length of a scope.</summary>
public class UserContextScopeFactory : IUserContextScopeFactory
{
    /// <summary>
    /// As an AsyncLocal, a value set inside an awaited call doesn't flow back to the caller, and
    /// each async flow sees its own value.
    /// </summary>
    private static readonly AsyncLocal<UserContext?> _current = new();

    public static UserContext? Current => _current.Value;

    public IDisposable Create(UserContext? userContext)
    {
        var previous = _current.Value;
        _current.Value = userContext;
        // Restores the value seen at creation rather than null, so nested scopes unwind correctly.
        return new AsyncScope(() => _current.Value = previous);
    }

    /// <summary>The server acts as itself: no user's context while the scope lasts.</summary>
    public Task<IDisposable> CreateLocalImpersonationOfManicTimeServerAsync() => Task.FromResult(Create(null));
}
