/*
 * Builds a read-only COM data object that hands a fixed list of files and folders to the Windows
 * shell as a path list, virtual file descriptors with per-file streams, a copy drop effect and an
 * optional zone value. CreateAsync first walks the sources on a worker thread into one ShellEntry
 * list, recording size and last-write time once. The constructor derives the strictest zone over
 * the files and pre-encodes the descriptor and path-list blocks. GetData then serves those blocks
 * from fresh global memory, or a ShellReadStream per file index. Each stream opens its file
 * lazily, off the captured UI thread, and checks it against the captured size and time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RIFT.Security;

namespace RIFT.WindowsIntegration;

/// <summary>One enumerated item. ModifiedUtc is captured once; streams compare it when they open the source.</summary>
public sealed record ShellEntry(string Path, string Relative, bool Directory, long Size, DateTime ModifiedUtc);

/// <summary>
/// Outbound OLE Clipboard and native drag object. Virtual formats are absent when an item carries a
/// security zone other than the local machine; CF_HDROP is offered when file drop is enabled.
/// File contents are only read off the UI thread.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class ShellDataObject : IDataObject, IDataObjectAsyncCapability
{
    public static readonly short DescriptorFormat = (short)Native.RegisterClipboardFormat("FileGroupDescriptorW");
    public static readonly short ContentsFormat = (short)Native.RegisterClipboardFormat("FileContents");
    private static readonly short EffectFormat = (short)Native.RegisterClipboardFormat("Preferred DropEffect");
    private static readonly short ZoneFormat = (short)Native.RegisterClipboardFormat("ZoneIdentifier");
    /// <summary>
    /// Bytes per descriptor record: the name field starts at offset 72 and holds 260 UTF-16 units,
    /// so 72 + 260 * 2 = 592.
    /// </summary>
    private const int DescriptorSize = 592;
    private readonly ShellEntry[] entries;
    private readonly string[] paths;
    private readonly byte[] descriptors;
    private readonly byte[] dropFiles;
    private readonly int uiThread;
    private readonly bool offerPaths;
    /// <summary>
    /// Highest zone reported for any file entry, or null when none reports one; zero still allows
    /// virtual formats, any higher value removes them.
    /// </summary>
    private readonly uint? zone;
    /// <summary>
    /// Set and cleared by StartOperation and EndOperation, which may run on other threads, hence
    /// the interlocked and volatile access.
    /// </summary>
    private int inOperation;
    private bool VirtualAllowed => zone is null or 0;
    /// <summary>
    /// Starts at 1, so the object reports asynchronous mode until SetAsyncMode turns it off.
    /// </summary>
    private int asyncMode = 1;

    private ShellDataObject(string[] paths, ShellEntry[] entries, int uiThread, bool offerPaths)
    {
        this.paths = paths; this.entries = entries; this.uiThread = uiThread; this.offerPaths = offerPaths;
        // Directories are skipped. Example: files with zones 0 and 3 give zone 3, so only
        // CF_HDROP, the drop effect and the zone format stay on offer.
        foreach (var entry in entries.Where(e => !e.Directory)) { if (ZonePolicy.ReadZone(entry.Path) is { } entryZone) zone = Math.Max(zone ?? 0, entryZone); }
        descriptors = Describe(entries); dropFiles = DropList(paths);
    }

    public IReadOnlyList<ShellEntry> Entries => Array.AsReadOnly(entries);
    internal string[] SourcePaths => paths;

    /// <summary>Captures the export inventory without holding the STA apartment.</summary>
    public static Task<ShellDataObject> CreateAsync(IEnumerable<string> paths, CancellationToken ct = default, bool offerFileDrop = true)
    {
        // Full paths and the caller's thread id are taken before Task.Run; that id later makes
        // every stream refuse file access on this thread.
        string[] sources = paths.Select(Path.GetFullPath).ToArray();
        int ui = Environment.CurrentManagedThreadId;
        return Task.Run(() =>
        {
            List<ShellEntry> entries = [];
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            // The list and name set are used only inside this one task, so they need no locking.
            foreach (string source in sources) Enumerate(source, Paths.Leaf(Path.GetFileName(source)), 0);
            return new ShellDataObject(sources, entries.ToArray(), ui, offerFileDrop);
            void Enumerate(string path, string relative, int depth)
            {
                ct.ThrowIfCancellationRequested();
                // Recursion depth and total entry count are capped so a deep or huge tree fails
                // with IOException instead of exhausting the stack or memory.
                if (depth > 64 || entries.Count >= 100_000) throw new IOException("Shell export inventory limit exceeded.");
                Paths.NoReparse(path);
                // Names of 260 units or more would overrun the descriptor's name field and leave
                // no room for the terminating zero that the zeroed buffer supplies.
                if (relative.Length >= 260) throw new IOException("Virtual Shell file name exceeds 259 UTF-16 characters.");
                // Names are compared ignoring case, so two sources differing only in case collide
                // and abort the whole export.
                if (!names.Add(relative)) throw new IOException("Shell export names collide.");
                bool directory = Directory.Exists(path);
                FileInfo info = new(path);
                if (!directory && !info.Exists) throw new FileNotFoundException("Shell export source is missing.");
                // Directories are added before their children, so every folder's record precedes
                // the records inside it in the descriptor block.
                entries.Add(new(path, relative, directory, directory ? 0 : info.Length,
                    directory ? Directory.GetLastWriteTimeUtc(path) : info.LastWriteTimeUtc));
                if (!directory) return;
                foreach (string child in Directory.EnumerateFileSystemEntries(path))
                    Enumerate(child, relative + "\\" + Paths.Leaf(Path.GetFileName(child)), depth + 1);
            }
        }, ct);
    }

    private static byte[] Describe(ShellEntry[] entries)
    {
        // Layout is a 4-byte count followed by one record per entry. Example: 2 entries need 4 + 2
        // * 592 = 1188 bytes; checked turns an overflowing count into an exception.
        byte[] bytes = new byte[checked(4 + entries.Length * DescriptorSize)];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, entries.Length);
        for (int i = 0; i < entries.Length; i++)
        {
            ShellEntry entry = entries[i];
            Span<byte> record = bytes.AsSpan(4 + i * DescriptorSize, DescriptorSize);
            BinaryPrimitives.WriteUInt32LittleEndian(record, (uint)(FILEDESCRIPTORFLAGS.FD_ATTRIBUTES | FILEDESCRIPTORFLAGS.FD_FILESIZE | FILEDESCRIPTORFLAGS.FD_WRITESTIME | FILEDESCRIPTORFLAGS.FD_PROGRESSUI | FILEDESCRIPTORFLAGS.FD_UNICODE));
            // Attributes at offset 36, write time at 56, size high and low halves at 64 and 68,
            // name at 72; all other bytes stay zero.
            BinaryPrimitives.WriteUInt32LittleEndian(record[36..], entry.Directory ? (uint)FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : (uint)FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL);
            long time = entry.ModifiedUtc.ToFileTimeUtc();
            BinaryPrimitives.WriteInt64LittleEndian(record[56..], time);
            // Size is split into halves. Example: 5 GiB = 0x1_4000_0000 gives high 1 and low
            // 0x4000_0000.
            BinaryPrimitives.WriteUInt32LittleEndian(record[64..], (uint)(entry.Size >>> 32));
            BinaryPrimitives.WriteUInt32LittleEndian(record[68..], (uint)entry.Size);
            Encoding.Unicode.GetBytes(entry.Relative.AsSpan(), record[72..]);
        }
        return bytes;
    }

    private static byte[] DropList(string[] paths)
    {
        // Paths are joined with zero characters and closed by two more, giving the
        // double-terminated UTF-16 list that follows the header.
        byte[] files = Encoding.Unicode.GetBytes(string.Join('\0', paths) + "\0\0");
        byte[] bytes = new byte[20 + files.Length];
        // The 20-byte header stores the list's offset (20) at its start and a nonzero
        // wide-character flag at offset 16; the bytes between remain zero.
        BinaryPrimitives.WriteInt32LittleEndian(bytes, 20);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 1);
        files.CopyTo(bytes, 20);
        return bytes;
    }

    private FORMATETC[] Formats
    {
        get
        {
            List<FORMATETC> values = [];
            // Offered in the order path list, descriptor, contents, drop effect, zone; the
            // descriptor comes before the contents it indexes.
            values.AddRange(offerPaths ? [Format((short)CLIPBOARD_FORMAT.CF_HDROP, TYMED.TYMED_HGLOBAL)] : Array.Empty<FORMATETC>());
            values.AddRange(VirtualAllowed ? [Format(DescriptorFormat, TYMED.TYMED_HGLOBAL), Format(ContentsFormat, TYMED.TYMED_ISTREAM)] : Array.Empty<FORMATETC>());
            values.Add(Format(EffectFormat, TYMED.TYMED_HGLOBAL));
            values.AddRange(zone is null ? Array.Empty<FORMATETC>() : [Format(ZoneFormat, TYMED.TYMED_HGLOBAL)]);
            return values.ToArray();
        }
    }

    public static FORMATETC Format(short id, TYMED medium, int index = -1) => new()
    { cfFormat = id, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = index, tymed = medium };

    public int QueryGetData(ref FORMATETC format)
    {
        if (format.dwAspect != DVASPECT.DVASPECT_CONTENT) return (int)HResult.DV_E_DVASPECT;
        if (format.cfFormat == ContentsFormat)
        {
            // A query with lindex -1 passes so a reader can probe for contents generally; GetData
            // still demands a real, non-directory file index.
            if (!VirtualAllowed || (format.tymed & TYMED.TYMED_ISTREAM) == 0 || format.lindex != -1 && (format.lindex < 0 || format.lindex >= entries.Length || entries[format.lindex].Directory))
                return (int)HResult.DV_E_FORMATETC;
            return (int)HResult.S_OK;
        }
        // Every format except contents must be requested with lindex -1 and an HGLOBAL medium, and
        // only formats currently on offer pass.
        if (format.lindex != -1 || (format.tymed & TYMED.TYMED_HGLOBAL) == 0 || (format.cfFormat != (short)CLIPBOARD_FORMAT.CF_HDROP || !offerPaths)
            && (format.cfFormat != DescriptorFormat || !VirtualAllowed) && format.cfFormat != EffectFormat
            && (format.cfFormat != ZoneFormat || zone is null))
            return (int)HResult.DV_E_FORMATETC;
        return (int)HResult.S_OK;
    }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        // GetData repeats the QueryGetData checks, so it never serves a format that enumeration
        // would hide.
        int result = QueryGetData(ref format);
        if (result != 0) Marshal.ThrowExceptionForHR(result);
        medium = default;
        if (format.cfFormat == ContentsFormat)
        {
            if (format.lindex < 0) Marshal.ThrowExceptionForHR((int)HResult.DV_E_LINDEX);
            // Each request gets a new stream, so readers of the same index do not share a position
            // or an open file.
            var stream = new ShellReadStream(entries[format.lindex], uiThread);
            medium.tymed = TYMED.TYMED_ISTREAM;
            // The returned interface pointer and medium are handed to the caller, which releases
            // them; medium starts as default, so no release object is set.
            medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
            return;
        }
        byte[] bytes = format.cfFormat == (short)CLIPBOARD_FORMAT.CF_HDROP ? dropFiles
            : format.cfFormat == DescriptorFormat ? descriptors : BitConverter.GetBytes(format.cfFormat == ZoneFormat ? zone!.Value : (uint)DROPEFFECT.DROPEFFECT_COPY);
        nint memory = Native.GlobalAlloc(0x0042 /* GMEM_MOVEABLE | GMEM_ZEROINIT */, (nuint)bytes.Length);
        if (memory == 0) throw new OutOfMemoryException();
        nint target = Native.GlobalLock(memory);
        // A failed lock frees the block before throwing, so the allocation is not leaked.
        if (target == 0) { Native.GlobalFree(memory); throw new OutOfMemoryException(); }
        // Unlock runs even if the copy fails, leaving a movable handle the receiver can lock
        // again.
        try { Marshal.Copy(bytes, 0, target, bytes.Length); } finally { Native.GlobalUnlock(memory); }
        medium.tymed = TYMED.TYMED_HGLOBAL;
        medium.unionmember = memory;
    }

    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET) throw new COMException("Read only.", (int)HResult.E_NOTIMPL);
        return new FormatEnumerator(Formats);
    }

    public int GetCanonicalFormatEtc(ref FORMATETC input, out FORMATETC output)
    { output = input; output.ptd = 0; return 0x40130; }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new COMException("Unsupported.", (int)HResult.DV_E_TYMED);
    /// <summary>
    /// Incoming data is ignored, but a medium passed with release set is still freed, since
    /// ownership was handed over.
    /// </summary>
    public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release) { if (release) Native.ReleaseStgMedium(ref medium); }
    public int DAdvise(ref FORMATETC format, ADVF flags, IAdviseSink sink, out int connection) { connection = 0; return (int)HResult.OLE_E_ADVISENOTSUPPORTED; }
    public void DUnadvise(int connection) => throw new COMException("Unsupported.", (int)HResult.OLE_E_ADVISENOTSUPPORTED);
    public int EnumDAdvise(out IEnumSTATDATA? enumerator) { enumerator = null; return (int)HResult.OLE_E_ADVISENOTSUPPORTED; }

    // Asynchronous-operation members let Explorer observe an active asynchronous operation.
    public void SetAsyncMode(bool value) => Volatile.Write(ref asyncMode, value ? 1 : 0);
    public void GetAsyncMode(out bool value) => value = Volatile.Read(ref asyncMode) != 0;
    public void StartOperation(IBindCtx? reserved) => Interlocked.Exchange(ref inOperation, 1);
    public void InOperation(out bool value) => value = Volatile.Read(ref inOperation) != 0;
    public void EndOperation(int result, IBindCtx? reserved, uint effects) => Interlocked.Exchange(ref inOperation, 0);

    internal static class Native
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern uint RegisterClipboardFormat(string name);
        [DllImport("kernel32.dll")] internal static extern nint GlobalAlloc(uint flags, nuint size);
        [DllImport("kernel32.dll")] internal static extern nint GlobalLock(nint memory);
        [DllImport("kernel32.dll")] internal static extern bool GlobalUnlock(nint memory);
        [DllImport("kernel32.dll")] internal static extern nint GlobalFree(nint memory);
        [DllImport("ole32.dll")] internal static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    }
}

[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
internal sealed class FormatEnumerator(FORMATETC[] formats) : IEnumFORMATETC
{
    /// <summary>
    /// Fixed snapshot of formats; position is the next index that Next returns.
    /// </summary>
    private FORMATETC[] formats = formats;
    private int position;
    public int Next(int count, FORMATETC[] target, int[]? fetched)
    {
        // Copies as many as fit. Example: 4 formats at position 3, Next(2) copies 1 and returns 1
        // instead of 0.
        int copied = Math.Min(Math.Min(count, target.Length), formats.Length - position);
        Array.Copy(formats, position, target, 0, copied); position += copied;
        if (fetched is { Length: > 0 }) fetched[0] = copied;
        return copied == count ? 0 : 1;
    }
    public int Skip(int count) { int skipped = Math.Min(count, formats.Length - position); position += skipped; return skipped == count ? 0 : 1; }
    public int Reset() { position = 0; return 0; }
    /// <summary>
    /// The clone shares the array but continues from its own copy of the position.
    /// </summary>
    public void Clone(out IEnumFORMATETC clone) => clone = new FormatEnumerator(formats) { position = position };
}

/// <summary>
/// Read-only, seekable IStream over one source file. The file is opened on the first data request,
/// off the UI thread, at the current position; size and ModifiedUtc detect changes after capture.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class ShellReadStream(ShellEntry entry, int uiThread) : IStream
{
    private ShellEntry entry = entry;
    private int uiThread = uiThread;
    private readonly object gate = new();
    private FileStream? stream;
    private long position;
    /// <summary>
    /// Releases a file left open when the stream is dropped before reading to its end.
    /// </summary>
    ~ShellReadStream() => stream?.Dispose();

    private FileStream Open()
    {
        // Refused on the captured UI thread so that disk reads never block it; the caller must
        // read from a worker thread.
        if (Environment.CurrentManagedThreadId == uiThread) throw new COMException("File extraction must run outside the RIFT UI thread.", (int)HResult.STG_E_LOCKVIOLATION);
        if (stream is null)
        {
            Paths.NoReparse(entry.Path);
            // The zone is checked again when the file is opened, as it may have changed since
            // capture.
            if (ZonePolicy.ReadZone(entry.Path) is > 0u) throw new COMException("Use file-drop export to preserve the Windows security zone.", (int)HResult.STG_E_ACCESSDENIED);
            var opened = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.RandomAccess);
            var fresh = new FileInfo(entry.Path);
            // Compared after opening with FileShare.Read, so writers are shut out from here on;
            // any size or time mismatch fails the read.
            if (fresh.Length != entry.Size || fresh.LastWriteTimeUtc != entry.ModifiedUtc)
            {
                opened.Dispose();
                throw new COMException("Source changed.", (int)HResult.STG_E_READFAULT);
            }
            stream = opened;
            // Applies any Seek made while no file was open.
            stream.Position = position;
        }
        return stream;
    }

    public void Read(byte[] buffer, int count, nint read)
    {
        lock (gate)
        {
            var source = Open();
            // One call returns at most 1 MiB however large count is, so callers must loop until
            // they have enough.
            int copied = source.Read(buffer, 0, Math.Min(Math.Min(count, buffer.Length), 1024 * 1024));
            position += copied;
            // Reaching the captured size closes the file; a later Read or Seek back opens it again
            // and repeats every check.
            if (position >= entry.Size) { stream?.Dispose(); stream = null; }
            if (read != 0) Marshal.WriteInt32(read, copied);
        }
    }

    public void Seek(long offset, int origin, nint newPosition)
    {
        lock (gate)
        {
            // Origin 0 is absolute, 1 is relative to the position, 2 to the captured size.
            // Example: size 1000, origin 2, offset -100 gives 900.
            long target = origin switch { 0 => offset, 1 => checked(position + offset), 2 => checked(entry.Size + offset), _ => throw new COMException("Invalid origin.", (int)HResult.STG_E_INVALIDFUNCTION) };
            if (target < 0) throw new COMException("Negative offset.", (int)HResult.STG_E_SEEKERROR);
            // With no file open only the number changes, so seeking needs no disk access and is
            // allowed on any thread until a file is open; a refused seek leaves the position.
            if (stream is not null && Environment.CurrentManagedThreadId == uiThread) throw new COMException("Use background extraction.", (int)HResult.STG_E_LOCKVIOLATION);
            position = target;
            if (stream is not null) stream.Position = position;
            if (newPosition != 0) Marshal.WriteInt64(newPosition, position);
        }
    }

    public void Stat(out STATSTG stat, int flags)
    {
        stat = new()
        {
            cbSize = entry.Size,
            type = 2, grfMode = 0,
            mtime = new() { dwHighDateTime = (int)(entry.ModifiedUtc.ToFileTimeUtc() >> 32), dwLowDateTime = (int)entry.ModifiedUtc.ToFileTimeUtc() },
            pwcsName = (flags & 1) != 0 ? null : entry.Relative
        };
    }

    public void Clone(out IStream copy)
    {
        lock (gate)
        {
            // The copy opens its own file on first read, starting at this stream's current
            // position.
            copy = new ShellReadStream(entry, uiThread) { position = position };
        }
    }

    public void CopyTo(IStream destination, long count, nint read, nint written)
    {
        long total = 0; byte[] buffer = new byte[64 * 1024]; nint actual = Marshal.AllocCoTaskMem(4);
        try
        {
            while (total < count)
            {
                // The same 4-byte cell receives first the count read and then the count written by
                // the destination.
                Read(buffer, (int)Math.Min(buffer.Length, count - total), actual);
                int copied = Marshal.ReadInt32(actual);
                // A zero-byte read means the source has ended, so the loop stops before count is
                // reached.
                if (copied == 0) break;
                destination.Write(buffer, copied, actual);
                if (Marshal.ReadInt32(actual) != copied) throw new COMException("Short write.", (int)HResult.STG_E_WRITEFAULT);
                total += copied;
            }
        }
        finally { Marshal.FreeCoTaskMem(actual); if (read != 0) Marshal.WriteInt64(read, total); if (written != 0) Marshal.WriteInt64(written, total); }
    }

    public void Write(byte[] buffer, int count, nint written) => throw new COMException("Read only.", (int)HResult.STG_E_ACCESSDENIED);
    public void SetSize(long size) => throw new COMException("Read only.", (int)HResult.STG_E_ACCESSDENIED);
    /// <summary>
    /// Nothing to commit, as the stream never writes.
    /// </summary>
    public void Commit(int flags) { }
    public void Revert() => throw new COMException("Unsupported.", (int)HResult.STG_E_INVALIDFUNCTION);
    public void LockRegion(long offset, long count, int type) => throw new COMException("Unsupported.", (int)HResult.STG_E_INVALIDFUNCTION);
    public void UnlockRegion(long offset, long count, int type) => throw new COMException("Unsupported.", (int)HResult.STG_E_INVALIDFUNCTION);
}
