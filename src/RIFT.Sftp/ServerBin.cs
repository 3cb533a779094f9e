/*
 * The server-side recycle bin of the explorer: one ".rift-trash" folder in the login folder of the
 * SFTP connection. A deleted item is renamed into it under a name made of the deletion time, a
 * hash of its original path and its own name, so a restore finds the newest copy of that path
 * without any record kept on this machine; ServerBin reports the bin and purges old entries.
 */
using RIFT.Core;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RIFT.Sftp;

/// <summary>Folder is the bin folder when this connection has one, otherwise null.</summary>
public sealed record ServerBinLocation(string? Folder);

public sealed class ServerBin(IRemoteFileSystem fs)
{
    /// <summary>Entries are kept this long before GarbageCollectAsync removes them.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    internal static string? Location(IRemoteFileSystem fs) => fs is RemoteConnection remote ? RemotePaths.Canonical(remote.WorkingDirectory.TrimEnd('/') + "/.rift-trash") : null;
    /// <summary>
    /// Creates the bin on first use; an existing bin must list as a plain folder, so a link in its
    /// place is refused.
    /// </summary>
    public async Task<ServerBinLocation> PrepareAsync(CancellationToken ct = default)
    {
        string? bin = Location(fs);
        if (bin is null) return new(null);
        if (await fs.ExistsAsync(bin, ct)) await fs.ListAsync(bin, ct); else await fs.CreateDirectoryAsync(bin, ct);
        return new(bin);
    }
    /// <summary>Removes entries older than Retention; false when any of them could not be removed.</summary>
    public async Task<bool> GarbageCollectAsync(CancellationToken ct = default)
    {
        string? bin = Location(fs);
        if (bin is null || !await fs.ExistsAsync(bin, ct)) return true;
        bool clean = true;
        foreach (RemoteEntry entry in await fs.ListAsync(bin, ct))
            if (RemoteRecovery.DeletedUtc(entry.Name) is { } deleted && DateTime.UtcNow - deleted > Retention)
                try { await RemoteRecovery.DeleteTreeAsync(fs, entry, ct); } catch (Exception ex) when (ex is not OperationCanceledException) { clean = false; }
        return clean;
    }
}

public static class RemoteRecovery
{
    const string Stamp = "yyyyMMddHHmmssfff";
    static string Key(string path) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..16];
    internal static DateTime? DeletedUtc(string name) => name.Length > 35 && DateTime.TryParseExact(name[..17], Stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when) ? when : null;
    /// <summary>
    /// Returns the bin that RestoreFromBinAsync takes. A permanent delete removes the items, links
    /// as links, and moves nothing.
    /// </summary>
    public static async Task<string> MoveToBinAsync(IRemoteFileSystem fs, IEnumerable<string> paths, bool permanent, CancellationToken ct = default)
    {
        string bin = ServerBin.Location(fs) ?? throw new IOException(TextCatalog.T("Sunucu çöpü kullanılamıyor."));
        string stamp = DateTime.UtcNow.ToString(Stamp, CultureInfo.InvariantCulture);
        foreach (string item in paths)
        {
            string path = RemotePaths.Canonical(item);
            if (path == "/" || path == bin || path.StartsWith(bin + "/", StringComparison.Ordinal)) throw new IOException(TextCatalog.T("Sunucu çöpü kendi içine taşınamaz."));
            if (permanent)
            {
                string parent = path[..path.LastIndexOf('/')], name = path[(path.LastIndexOf('/') + 1)..];
                await DeleteTreeAsync(fs, (await fs.ListAsync(parent.Length == 0 ? "/" : parent, ct)).Single(e => e.Name == name), ct);
            }
            else await fs.RenameAsync(path, bin + "/" + stamp + "-" + Key(path) + "-" + path[(path.LastIndexOf('/') + 1)..], ct);
        }
        return bin;
    }
    /// <summary>Moves the newest bin entry of each path back; an occupied original path is never replaced.</summary>
    public static async Task RestoreFromBinAsync(IRemoteFileSystem fs, IEnumerable<string> paths, string bin, CancellationToken ct = default)
    {
        IReadOnlyList<RemoteEntry> entries = await fs.ListAsync(bin, ct);
        foreach (string item in paths)
        {
            string path = RemotePaths.Canonical(item), suffix = "-" + Key(path) + "-" + path[(path.LastIndexOf('/') + 1)..];
            RemoteEntry entry = entries.Where(e => e.Name.Length == 17 + suffix.Length && e.Name.EndsWith(suffix, StringComparison.Ordinal) && DeletedUtc(e.Name) != null).MaxBy(e => e.Name)
                ?? throw new IOException(TextCatalog.T("Çöpte geri alınacak öğe bulunamadı."));
            await fs.RenameAsync(entry.FullPath, path, ct);
        }
    }
    /// <summary>Deletes a folder's contents depth first, then the folder; a link is removed itself and never followed.</summary>
    internal static async Task DeleteTreeAsync(IRemoteFileSystem fs, RemoteEntry entry, CancellationToken ct)
    {
        bool directory = entry.IsDirectory && !entry.IsSymlink;
        if (directory) foreach (RemoteEntry child in await fs.ListAsync(entry.FullPath, ct)) await DeleteTreeAsync(fs, child, ct);
        await fs.DeleteAsync(entry.FullPath, directory, ct);
    }
}
