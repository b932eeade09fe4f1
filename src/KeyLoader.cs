using System.Security.Cryptography;
using Oblatix.ManicTime.Server.Data;

/// <summary>
/// Loads the server's TripleDES key and IV from their file in DataDir, creating them on the first
/// start, and hands them to <see cref="TripleDesCipher"/>, so encrypted secrets survive a restart.
/// </summary>
internal class KeyLoader(IConfiguration configuration, IHostEnvironment environment)
{
    public string KeyFile => Path.Combine(DbConnections.DataDir(configuration, environment), "Server.key");

    public void Load()
    {
        if (!File.Exists(KeyFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
            File.WriteAllLines(KeyFile, [Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(8))]);
        }

        var lines = File.ReadAllLines(KeyFile);
        TripleDesCipher.SetKey(Convert.FromBase64String(lines[0]));
        TripleDesCipher.SetIv(Convert.FromBase64String(lines[1]));
    }

    /// <summary>Fills the settings' key (Level bits) and IV with random bytes.</summary>
    internal static void GenerateKeyAndIv(SecureSettings settings)
    {
        settings.Key = RandomNumberGenerator.GetBytes(settings.Level / 8);
        settings.Iv = RandomNumberGenerator.GetBytes(8);
    }
}
