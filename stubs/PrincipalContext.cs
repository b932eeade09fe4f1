// Stand-in for the Windows domain (System.DirectoryServices.AccountManagement), which can't be had
// here: credentials are checked against the same JSON directory file as DirectoryWindowsUserFinder,
// whose entries may carry a "Password". Program.cs hands it the file's path at start.
using Newtonsoft.Json;

namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    Machine,
    Domain
}

// A machine and a domain are both looked up by name, so the context type is not read.
#pragma warning disable CS9113
public sealed class PrincipalContext(ContextType contextType, string name) : IDisposable
{
    private record Entry(string Domain, string Username, string? Password);

    public static string? DirectoryFile { get; set; }

    public bool ValidateCredentials(string userName, string? password) =>
        !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(DirectoryFile) &&
        JsonConvert.DeserializeObject<Entry[]>(File.ReadAllText(DirectoryFile))!.Any(e =>
            string.Equals(e.Domain, name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(e.Username, userName, StringComparison.OrdinalIgnoreCase) && e.Password == password);

    public void Dispose()
    {
    }
}
#pragma warning restore CS9113
