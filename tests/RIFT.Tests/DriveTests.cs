/*
 * Exercises the virtual drive backend against the test server. Names that Windows forbids are
 * shown under an alias, reads work by offset, and rename, trash and restore reach the server. A
 * file changed on the server after it was opened cannot be read, and a drive without a write cache
 * refuses a rename. Connect turns the factory into the connect delegate that DriveBackend takes,
 * and Folder seeds a fresh remote folder with one file.
 */
using System.Reflection;
using RIFT.Core;
using RIFT.Sftp;
using RIFT.VirtualDrive;
using Xunit;

namespace RIFT.Tests;

public class DriveTests
{
    static Func<CancellationToken, Task<IRemoteFileSystem>> Connect(ConnectionFactory factory) => async ct => await factory.ConnectAsync(ct);

    static async Task<string> Folder(RemoteConnection connection, string name, byte[] content)
    {
        var dir = await Fixture.RemoteDir(connection);
        await using (var write = await connection.OpenWriteAsync(dir + "/" + name, false)) await write.WriteAsync(content);
        return dir;
    }

    [Fact]
    public async Task DriveListsReadsRenamesTrashesAndRestores()
    {
        Assert.False(DriveCapability.Inspect().MountImplemented);
        // On the test host no letters are in use, so the available letters run from D to Z without
        // A, B or C.
        Assert.Equal("DEFGHIJKLMNOPQRSTUVWXYZ", string.Concat(DriveCapability.AvailableLetters()));
        using var factory = Fixture.Factory();
        await using var connection = await factory.ConnectAsync();
        var dir = await Folder(connection, "a:b.txt", "hello drive"u8.ToArray());
        // OpenWritableAsync puts its cache folder under a Windows ACL, which Linux lacks; the same cache object is built over a plain folder.
        var cache = (DriveWriteCache)typeof(DriveWriteCache).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke([new string('A', 64), dir, Fixture.LocalDir()]);
        await using var drive = new DriveBackend(dir, Connect(factory));
        // The private cache field is set by reflection, giving the drive a write cache without
        // OpenWritableAsync.
        typeof(DriveBackend).GetField("cache", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(drive, cache);

        // a:b.txt contains a colon, which Windows does not allow in names, so the single entry is
        // listed under an alias.
        var name = Assert.Single(await drive.ListAsync(await drive.OpenAsync("\\")));
        Assert.True(name.Aliased);
        var file = await drive.OpenAsync("\\" + name.WindowsName);
        var buffer = new byte[64];
        // Reading at offset 6 of the 11-byte "hello drive" leaves 5 bytes, so only 5 of the 64
        // buffer bytes are filled.
        Assert.Equal(5, await drive.ReadAsync(file, 6, buffer));
        Assert.Equal("drive"u8.ToArray(), buffer[..5]);
        Assert.True((await drive.ReadSpaceAsync()).TotalBytes > 0);
        await drive.CreateDirectoryAsync("\\new");
        Assert.Equal(DriveMutationState.Applied, (await drive.RenameAsync(file, "\\new\\b.txt")).State);
        // Trashing removes the file from its server path; the returned id is what a restore uses.
        var trashed = await drive.TrashAsync(await drive.OpenAsync("\\new\\b.txt"));
        Assert.False(await connection.ExistsAsync(dir + "/new/b.txt"));
        // A restore whose rename fails (the folder is read-only for the server account) can be retried.
        File.SetUnixFileMode(dir + "/new", UnixFileMode.UserRead | UnixFileMode.UserExecute);
        await Assert.ThrowsAnyAsync<Exception>(() => drive.RestoreTrashAsync(trashed.Id));
        File.SetUnixFileMode(dir + "/new", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Once write permission is back, the same id restores, so the failed attempt did not use
        // up the trash entry; the size of 11 shows the full content returned.
        Assert.Equal(DriveMutationState.Restored, (await drive.RestoreTrashAsync(trashed.Id)).State);
        Assert.Equal(11, (await connection.StatAsync(dir + "/new/b.txt")).Size);
    }

    [Fact]
    public async Task ChangedFileAndReadOnlyDriveAreRefused()
    {
        using var factory = Fixture.Factory();
        await using var connection = await factory.ConnectAsync();
        var dir = await Folder(connection, "a.txt", "one"u8.ToArray());
        await using var drive = new DriveBackend(dir, Connect(factory));
        var file = await drive.OpenAsync("\\a.txt");
        // Writing "longer" over "one" on the server changes the file after OpenAsync saw it, so
        // the read throws.
        await using (var write = await connection.OpenWriteAsync(dir + "/a.txt", true)) await write.WriteAsync("longer"u8.ToArray());
        await Assert.ThrowsAsync<IOException>(() => drive.ReadAsync(file, 0, new byte[8]));
        // This drive was given no write cache, so the rename is not supported.
        await Assert.ThrowsAsync<NotSupportedException>(() => drive.RenameAsync(file, "\\b.txt"));
    }
}
