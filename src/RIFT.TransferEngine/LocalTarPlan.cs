/*
 * Walks each selected path depth-first, recording every file and folder as a tar member named by
 * its slash-separated path below the shared parent, while totalling file bytes and an upper bound
 * on archive size. Prepare checks the selection, then the local Add function fills the shared
 * member list, name set and both counters. Source maps a member name back to a local path.
 */
using RIFT.Core;
using RIFT.Security;

namespace RIFT.TransferEngine;

public sealed record LocalTarPlan(TarTransferPlan Archive, IReadOnlyList<string> Selection)
{
    public string Source(TarMember member) => Path.Combine(Archive.Root, member.RelativePath.Replace('/', Path.DirectorySeparatorChar));

    public static LocalTarPlan Prepare(IReadOnlyList<string> selection, CancellationToken ct = default)
    {
        if (selection.Count == 0)
            throw new ArgumentException("Empty upload selection");
        var paths = selection.Select(Path.GetFullPath).ToArray();
        // A drive root has no parent, so GetDirectoryName returns null there.
        var root = Path.GetDirectoryName(paths[0]) ?? throw new IOException("Select a folder rather than a drive root");
        if (paths.Any(p => !string.Equals(Path.GetDirectoryName(p), root, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Upload selections need a common parent");
        var members = new List<TarMember>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The size bound starts at 10240 bytes before any entry is added.
        long bytes = 0, maximum = 1024 * 10;
        foreach (var path in paths)
            Add(path, Paths.Leaf(Path.GetFileName(path)), 0);
        return new(new TarTransferPlan(root, members.ToArray(), bytes, maximum), paths);
        void Add(string path, string name, int depth)
        {
            ct.ThrowIfCancellationRequested();
            TarTransferPlan.ValidateName(name);
            Paths.NoReparse(path);
            // Names compare case-insensitively, so "a" and "A" clash; the count is checked before
            // adding, capping entries at 100000.
            if (depth > 64 || members.Count >= 100000 || !names.Add(name)) throw new IOException(TextCatalog.T("Toplu aktarım öğe veya derinlik sınırı aşıldı."));
            var directory = (File.GetAttributes(path) & FileAttributes.Directory) != 0;
            // Folders record size 0, so only files add data bytes.
            var stamp = directory ? new FileStamp(0, Directory.GetLastWriteTimeUtc(path)) : Stamp(path);
            if (stamp.Size < 0 || stamp.Size >= 8L * 1024 * 1024 * 1024) throw new IOException(TextCatalog.T("8 GB ve üzeri tek dosyalar için standart SFTP aktarımını kullanın."));
            members.Add(new(name, directory, stamp));
            maximum = checked(maximum + 512);
            if (directory)
            {
                // Ordinal sorting makes member order independent of how the file system enumerates
                // entries.
                foreach (var child in Directory.EnumerateFileSystemEntries(path).Order(StringComparer.Ordinal))
                    Add(child, $"{name}/{Path.GetFileName(child)}", depth + 1);
            }
            else
            {
                bytes = checked(bytes + stamp.Size);
                // Data is rounded up to 512-byte blocks: a 1000-byte file adds 1024, plus the 512
                // added above.
                maximum = checked(maximum + (stamp.Size + 511) / 512 * 512);
            }
        }
    }

    internal static FileStamp Stamp(string path)
    {
        var info = new FileInfo(path);
        return new(info.Length, info.LastWriteTimeUtc);
    }
}
