/*
 * Tests connection-level behavior against the test server. A host key that differs from the stored
 * one is refused with the catalog message, and a jump profile routes through the server to itself.
 * Permission changes and space figures reach the server, a terminal shell echoes, resizes and
 * ends, and the Studio editor saves with a backup while refusing conflicts and links. Until polls
 * every 100 ms and fails after 200 tries, about 20 seconds; Write creates a remote file and
 * returns its path.
 */
using System.Security;
using System.Text;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.Terminal;
using Xunit;

namespace RIFT.Tests;

public class SessionTests
{
    static async Task Until(Func<bool> done) { for (int i = 0; !done(); i++) { Assert.True(i < 200, "timed out"); await Task.Delay(100); } }
    static async Task<string> Write(RemoteConnection c, string path, string text)
    { await using (var s = await c.OpenWriteAsync(path, false)) await s.WriteAsync(Encoding.UTF8.GetBytes(text)); return path; }

    [Fact]
    public async Task AChangedHostKeyIsRefused()
    {
        var trust = new TrustStore(Fixture.LocalDir());
        // A made-up ed25519 fingerprint is trusted ahead of time for this host and port, so the
        // server's real key looks changed.
        trust.Trust(new PeerKey("127.0.0.1", Fixture.Port, "ssh-ed25519", "SHA256:" + new string('A', 43), ""));
        // The callback accepts any key, so the refusal can only come from the mismatch with the
        // stored key.
        using var factory = new ConnectionFactory(Fixture.Profile(), Fixture.Password, trust, _ => true);
        var error = await Assert.ThrowsAsync<SecurityException>(() => factory.ConnectAsync());
        // The expected text also goes through T, so the check holds for whichever catalog language
        // is set.
        Assert.Equal(TextCatalog.T("SUNUCU ANAHTARI DEĞİŞTİ. Bağlantı durduruldu; yöneticinizle fingerprint doğrulayın."), error.Message);
    }

    [Fact]
    public async Task AJumpProfileRoutesTheConnectionThroughTheServer()
    {
        var jump = Fixture.Profile("jump");
        // The target is the same server reached as localhost through the jump profile.
        var target = Fixture.Profile("target") with { Host = "localhost", JumpProfileId = jump.Id };
        List<PeerKey> asked = [];
        using var factory = JumpHostRouter.Factory(jump, Fixture.Password, target, Fixture.Password, new TrustStore(Fixture.LocalDir()), key => { asked.Add(key); return key.Fingerprint == Fixture.Fingerprint; });
        await using var connection = await factory.ConnectAsync();
        Assert.NotNull(await Fixture.RemoteDir(connection));
        // The key prompt runs once per hop, the jump host first.
        Assert.Equal(["127.0.0.1", "localhost"], asked.Select(k => k.Host));
    }

    [Fact]
    public async Task PermissionsChangeTheModeOnTheServerAndSpaceReportsStatvfs()
    {
        using var factory = Fixture.Factory();
        await using var c = await factory.ConnectAsync();
        var file = await Write(c, await Fixture.RemoteDir(c) + "/p.txt", "x");
        var before = await c.ReadPermissionsAsync(file);
        // 0x1C0 is octal 700: read, write and execute for the owner only.
        var after = await c.SetPermissionsAsync(before, 0x1C0);
        // The new mode keeps the setuid, setgid and sticky bits (0xE00) from before and replaces
        // the permission bits.
        Assert.Equal((before.Mode & 0xE00) | 0x1C0, after.Mode);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(file));
        // A further change based on the now outdated before value throws.
        await Assert.ThrowsAsync<IOException>(() => c.SetPermissionsAsync(before, 0x1A4));

        var space = await c.ReadSpaceAsync(file);
        // The server runs on this machine, so the local DriveInfo for the same path gives the
        // expected total.
        var drive = new DriveInfo(file);
        Assert.Equal((ulong)drive.TotalSize, space.TotalBytes);
        Assert.InRange(space.AvailableBytes, 1UL, space.TotalBytes);
        Assert.Equal(255UL, space.MaximumNameBytes);
    }

    [Fact]
    public async Task TerminalEchoesInputResizesThePtyAndDisposalEndsTheShell()
    {
        using var factory = Fixture.Factory();
        var client = await factory.ConnectTerminalAsync();
        // The release callback records that the connection was handed back when the terminal is
        // disposed.
        var (info, released) = (client.ConnectionInfo, false);
        var terminal = new TerminalSession(client, "/tmp", () => { factory.Release(info); released = true; });
        var output = new StringBuilder();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var reading = terminal.ReadAsync((text, _) => { lock (output) output.Append(text); return Task.CompletedTask; }, stop.Token);
        string Seen() { lock (output) return output.ToString(); }
        terminal.Resize(123, 45);
        // $$ prints the shell's pid and pwd its start folder; stty size prints rows then columns,
        // so the 123-column, 45-row resize shows as 45 123.
        terminal.Send("echo pid=$$ at=$(pwd) sum=$((6*7)); stty size\r");
        await Until(() => Seen().Contains("sum=42") && Seen().Contains("45 123"));
        Assert.Contains("at=/tmp", Seen());
        var pid = System.Text.RegularExpressions.Regex.Match(Seen(), @"pid=(\d+)").Groups[1].Value;
        // The server is local, so the shell's pid can be checked under /proc.
        Assert.True(Directory.Exists("/proc/" + pid));

        await terminal.DisposeAsync();
        Assert.True(released);
        // After disposal the shell process disappears from /proc, and the read loop must end.
        await Until(() => !Directory.Exists("/proc/" + pid));
        await reading.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task StudioSavesAnEditThroughPartAndBackupAndRefusesConflictsAndLinks()
    {
        using var factory = Fixture.Factory();
        await using var c = await factory.ConnectAsync();
        var dir = await Fixture.RemoteDir(c);
        var file = await Write(c, dir + "/notes.txt", "héllo\r\nwörld\r\n");
        var doc = await c.Studio.ReadAsync(file);
        Assert.Equal("héllo\r\nwörld\r\n", doc.Text);

        // Lines ending in LF are written as CRLF, as in the original, and the old text goes to a
        // backup file in the same folder.
        var saved = await c.Studio.SaveAsync(doc, "bye\nnow\n");
        Assert.Equal("bye\r\nnow\r\n", File.ReadAllText(file));
        Assert.Equal("héllo\r\nwörld\r\n", File.ReadAllText(saved.BackupPath));
        // No other file is left in the folder after the save.
        Assert.Equal(["notes.txt", Path.GetFileName(saved.BackupPath)], (await c.ListAsync(dir)).Select(e => e.Name).Order());

        // The single byte overwrites the start, turning bye into Bye, so the saved document no
        // longer matches the server copy.
        await using (var s = await c.OpenWriteAsync(file, true)) await s.WriteAsync("B"u8.ToArray());
        var conflict = await Assert.ThrowsAsync<StudioConflictException>(() => c.Studio.SaveAsync(saved.Document, "mine"));
        // The conflict carries the current server text.
        Assert.StartsWith("Bye", conflict.Current.Text);

        File.CreateSymbolicLink(dir + "/link.txt", file);
        // Reading through a symbolic link is refused.
        await Assert.ThrowsAsync<SecurityException>(() => c.Studio.ReadAsync(dir + "/link.txt"));
    }
}
