/*
 * Tests the editor hand-off. One connection captures the server's host key, and PrepareConfig then
 * writes an SSH config entry that pins it inside a temporary home, keeping the existing entries.
 * The system ssh client is run against that config to show the key is accepted. A second test
 * gives ResolveCliScript a launcher that points outside its install folder and expects a refusal.
 */
using System.Diagnostics;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;
using Xunit;
using Code = RIFT.CodeConnect.CodeConnect;

namespace RIFT.Tests;

public class CodeConnectTests
{
    [Fact]
    public async Task PreparedConfigPinsTheServerKeyForOpenSsh()
    {
        var profile = Fixture.Profile();
        PeerKey? peer = null;
        // The callback stores the offered key and returns true, so the connection succeeds and the
        // key is kept for pinning.
        using (var factory = new ConnectionFactory(profile, Fixture.Password, new TrustStore(Fixture.LocalDir()), k => (peer = k) is not null))
            await (await factory.ConnectAsync()).DisposeAsync();
        var home = Fixture.LocalDir(); var config = Path.Combine(home, ".ssh", "config");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!); File.WriteAllText(config, "Host other\n    Port 2222\n");
        var old = Environment.GetEnvironmentVariable("HOME");
        // HOME is pointed at a temporary folder so PrepareConfig writes there; the finally puts
        // the old value back.
        Environment.SetEnvironmentVariable("HOME", home);
        string alias;
        // The second call shows that a repeat run leaves one Include line and the existing hosts
        // unchanged.
        try { alias = Code.PrepareConfig(profile, peer!); Code.PrepareConfig(profile, peer!); }
        finally { Environment.SetEnvironmentVariable("HOME", old); }

        var lines = File.ReadAllLines(config);
        Assert.StartsWith("Include ", lines[0]);
        Assert.Equal(["Host other", "    Port 2222"], lines[1..]);
        // The real OpenSSH client accepts the pinned key: it gets as far as the login, which BatchMode refuses.
        using var ssh = Process.Start(new ProcessStartInfo("ssh", ["-F", config, "-o", "BatchMode=yes", alias, "true"]) { RedirectStandardError = true })!;
        var error = await ssh.StandardError.ReadToEndAsync(); await ssh.WaitForExitAsync();
        Assert.Contains("Permission denied", error);
        // The space in the remote path is percent-encoded as %20 in the URI.
        Assert.Equal("vscode-remote://ssh-remote+" + alias + "/a%20b/c", Code.RemoteUri(profile, "/a b/c", peer!.Fingerprint));
        // A key whose port differs from the profile's is refused.
        Assert.Throws<InvalidOperationException>(() => Code.PrepareConfig(profile, peer with { Port = profile.Port + 1 }, home));
    }

    [Fact]
    public void LauncherEntryOutsideTheInstallIsRefused()
    {
        var dir = Fixture.LocalDir(); Directory.CreateDirectory(Path.Combine(dir, "bin"));
        // The script path climbs through ..\..\other, which leaves the folder that holds Code.exe.
        File.WriteAllText(Path.Combine(dir, "bin", "code.cmd"), "@echo off\r\n\"%~dp0..\\Code.exe\" \"%~dp0..\\..\\other\\resources\\app\\out\\cli.js\" %*\r\n");
        Assert.Throws<System.Security.SecurityException>(() => Code.ResolveCliScript(Path.Combine(dir, "Code.exe")));
    }
}
