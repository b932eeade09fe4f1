// Stand-in for Active Directory, which can't be had here: the directory's users are read from the
// JSON file named by the DirectoryFile setting (an array of
// { "Domain", "Username", "SecurityId", "FirstName", "LastName" }); no file means no users.
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Users;

public class DirectoryWindowsUserFinder(IConfiguration configuration, IHostEnvironment environment) : IWindowsUserFinder
{
    private WindowsUserSource[] Users =>
        string.IsNullOrEmpty(configuration["DirectoryFile"])
            ? []
            : JsonConvert.DeserializeObject<WindowsUserSource[]>(File.ReadAllText(Path.Combine(environment.ContentRootPath, configuration["DirectoryFile"]!)))!;

    public Task<WindowsUserSource[]> GetUsersAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken) =>
        Task.FromResult(Users.Where(u => users.Any(user => user.UserSourceInfo == u.UserSourceInfo)).ToArray());

    public Task<WindowsUserSource?> GetByDomainAsync(string? userSourceInfo, CancellationToken cancellationToken) =>
        Task.FromResult(Users.FirstOrDefault(u => string.Equals(u.UserSourceInfo, userSourceInfo, StringComparison.OrdinalIgnoreCase)));

    public WindowsUserInfo? Find(string username) =>
        Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)) is { } user ? new WindowsUserInfo(user.Username) : null;

    public WindowsUserSource? FindBySecurityId(string securityId) => Users.FirstOrDefault(u => u.SecurityId == securityId);
}
