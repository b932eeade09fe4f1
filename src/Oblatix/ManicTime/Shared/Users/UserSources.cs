using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

public record UserDetails(string? Name);

/// <summary>Where a user comes from: an account or a directory user.</summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }
    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>An account: its user name is an email address; its key is the lower-case user name.</summary>
public class ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret,
    string? passwordResetSecret) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}

/// <summary>A directory user; its key is the security id, its source info DOMAIN\user name.</summary>
public record WindowsUserSource(string Domain, string Username, string SecurityId, string? FirstName, string? LastName) : IUserSource
{
    public string UserType => "Windows";
    public string UserKey => SecurityId;
    public string UserSourceInfo => $"{Domain}\\{Username}";

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails($"{FirstName} {LastName}".Trim()));
}
