/*
 * Lists folder entries and offers small helpers for waiting on work and matching paths.
 * ListEntries asks the server when a session is given and otherwise reads the local disk.
 * SettleOperations awaits every active operation and then waits until the dispatcher is idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.Desktop;

public partial class MainWindow
{
    async Task<IReadOnlyList<RemoteEntry>> ListEntries(ServerSession? session, string target)
    {
        if (session != null)
        {
            return await session.Use<IReadOnlyList<RemoteEntry>>(fs => fs.ListAsync(target, lifetime.Token));
        }

        var entries = new List<RemoteEntry>();
        Paths.NoReparse(target);
        foreach (var path in Directory.EnumerateFileSystemEntries(target))
        {
            // The token is checked per entry, so a cancelled listing of a large folder stops
            // partway.
            lifetime.Token.ThrowIfCancellationRequested();
            var attributes = File.GetAttributes(path);
            var directory = (attributes & FileAttributes.Directory) != 0;
            var reparse = (attributes & FileAttributes.ReparsePoint) != 0;
            var info = new FileInfo(path);
            // Directories always report length 0, and local entries are tagged "Windows".
            entries.Add(new RemoteEntry(Path.GetFileName(path), path, directory, reparse, directory ? 0L : info.Length, info.LastWriteTimeUtc, "Windows"));
        }
        return entries;
    }

    async Task SettleOperations(bool expectedMissing = false)
    {
        try
        {
            // ToArray takes a snapshot, so operations added while waiting are not awaited.
            await Task.WhenAll(activeOperations.ToArray());
        }
        catch (DirectoryNotFoundException) when (expectedMissing)
        {
        }
        // Awaiting an empty action at ApplicationIdle priority lets queued UI work finish first.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The "/" suffix excludes the root itself and siblings like "/ab" for root "/a", while "/a/x"
    /// matches.
    /// </summary>
    static Func<RemoteEntry, bool> Beneath(string root) =>
        e => e.FullPath.StartsWith(root + "/", StringComparison.Ordinal);

    static async Task WriteLocalSentinel(string local)
    {
        Directory.CreateDirectory(local);
        await File.WriteAllTextAsync(Path.Combine(local, "local-sentinel.txt"), "preserve local data");
    }

    static bool HasLocalSentinel(string local) => File.Exists(Path.Combine(local, "local-sentinel.txt"));

    EventHandler ForgetPreviewOnClose((ServerSession, string) key) => (_, _) => previews.Remove(key);
}
