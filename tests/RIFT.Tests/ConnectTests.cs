/*
 * Logs in to the test server with the fixture password, writes a file and a folder, and checks
 * that the listing shows both. It also checks that the server's host key was pinned, and that a
 * wrong password ends in an authentication exception.
 */
using Renci.SshNet.Common;
using RIFT.Core;
using RIFT.Security;
using Xunit;

namespace RIFT.Tests;

public class ConnectTests
{
    [Fact]
    public async Task PasswordLoginPinsTheHostKeyAndListsAFolder()
    {
        var profile = Fixture.Profile();
        using var factory = Fixture.Factory(profile);
        await using var connection = await factory.ConnectAsync();
        var dir = await Fixture.RemoteDir(connection);
        await using (var write = await connection.OpenWriteAsync(dir + "/a.txt", false)) await write.WriteAsync("hello"u8.ToArray());
        await connection.CreateDirectoryAsync(dir + "/sub");

        var entries = await connection.ListAsync(dir);

        // Order() makes the check independent of the server's listing order.
        Assert.Equal(["a.txt", "sub"], entries.Select(e => e.Name).Order());
        Assert.Equal(Fixture.Fingerprint, factory.Security!.Fingerprint);
        // Fixture.Trust builds a new store over the data root, so a hit means the connection saved
        // the key there.
        Assert.True(Fixture.Trust.IsTrusted(new PeerKey(profile.Host, profile.Port, factory.Security.Algorithm, Fixture.Fingerprint, "")));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using var factory = Fixture.Factory(secret: "not-the-password");
        await Assert.ThrowsAsync<SshAuthenticationException>(() => factory.ConnectAsync());
    }
}
