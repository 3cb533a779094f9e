// Shared test setup: one owned data root for the run, and the OpenSSH test server that tests/run.sh starts.
using System.Runtime.CompilerServices;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;

namespace RIFT.Tests;

public static class Fixture
{
    public const string User = "rift-fixture", Password = "fixture-only-password";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "RIFT-fixtures", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() { Directory.CreateDirectory(Root); Paths.UseIsolatedTestRoot(Root); }

    public static int Port => int.Parse(Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_PORT") ?? throw new InvalidOperationException("Run the tests through tests/run.sh"));
    public static string Fingerprint => Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_FINGERPRINT")!;
    public static ConnectionProfile Profile(string? name = null) => new() { Name = name ?? "fixture", Host = "127.0.0.1", Port = Port, Username = User };
    public static TrustStore Trust => new(Paths.DataRoot);
    public static ConnectionFactory Factory(ConnectionProfile? profile = null, string secret = Password) => new(profile ?? Profile(), secret, Trust, key => key.Fingerprint == Fingerprint);

    /// <summary>A fresh local folder, and a fresh folder in the fixture user's home on the server.</summary>
    public static string LocalDir() { var dir = Path.Combine(Root, "local", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
    public static async Task<string> RemoteDir(RemoteConnection connection)
    {
        var dir = "/home/" + User + "/t-" + Guid.NewGuid().ToString("N");
        await connection.CreateDirectoryAsync(dir);
        return dir;
    }
}
