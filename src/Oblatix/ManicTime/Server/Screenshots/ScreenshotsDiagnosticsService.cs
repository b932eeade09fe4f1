/*
 * Locates and deletes a user's screenshot folder under the data directory.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Screenshots are kept under DataDir/Screenshots/&lt;userId&gt;.</summary>
public class ScreenshotsDiagnosticsService(IConfiguration configuration, IHostEnvironment environment)
{
    /// <summary>
    /// The userId text becomes a path segment as given.
    /// </summary>
    public string GetScreenshotsDirectory(string userId) =>
        Path.Combine(DbConnections.DataDir(configuration, environment), "Screenshots", userId);

    public void DeleteScreenshotsDirectoryForUser(int userId)
    {
        // A missing folder is skipped; the recursive delete removes every file and subfolder.
        if (Directory.Exists(GetScreenshotsDirectory(userId.ToString())))
            Directory.Delete(GetScreenshotsDirectory(userId.ToString()), true);
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        // int.Parse throws FormatException on non-numeric text before anything is deleted.
        DeleteScreenshotsDirectoryForUser(int.Parse(userId));
        return Task.CompletedTask;
    }
}
