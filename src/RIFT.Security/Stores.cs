/*
 * Keeps the tool's local security data on disk: a JSON list of trusted server keys,
 * DPAPI-encrypted secrets in one file per GUID with an index from each profile to its credential
 * keys, and a permission check for private key files. Every path first goes through
 * Paths.NoReparse, and writes go through AtomicBytes. Vault operations share one static lock, and
 * Capture and Restore let callers snapshot and roll back the exact bytes of a profile's credential
 * files and index.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using RIFT.Core;

namespace RIFT.Security;

/// <summary>
/// Reads a whole JSON file under one process-wide lock. A missing file or folder, or a file holding
/// JSON null, yields the fallback. Malformed UTF-8, which the strict encoder rejects, and invalid
/// JSON both raise InvalidDataException, so corrupt data is never quietly replaced by an empty
/// store.
/// </summary>
public static class JsonStore
{
    private static readonly object Gate = new();

    public static T Read<T>(string path, T fallback)
    {
        lock (Gate)
        {
            try
            {
                Paths.NoReparse(path);
                T? value = JsonSerializer.Deserialize<T>(File.ReadAllText(path, new UTF8Encoding(false, true)));
                return value ?? fallback;
            }
            catch (FileNotFoundException) { return fallback; }
            catch (DirectoryNotFoundException) { return fallback; }
            catch (Exception ex) when (ex is JsonException or DecoderFallbackException)
            {
                throw new InvalidDataException(TextCatalog.T("Kayıt bozuk; güvenlik için otomatik sıfırlanmadı: ") + Path.GetFileName(path));
            }
        }
    }

    public static void Write<T>(string path, T value)
    {
        lock (Gate)
        {
            Paths.NoReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            CredentialVault.AtomicBytes(path, JsonSerializer.SerializeToUtf8Bytes(value));
        }
    }
}

public sealed class TrustStore
{
    private readonly object gate = new();
    private string root;
    public TrustStore(string root) { this.root = root; }

    private string FilePath => Path.Combine(root, "trusted-hosts.json");
    /// <summary>
    /// Reloads and parses the file on every access, since nothing is cached.
    /// </summary>
    public IReadOnlyList<PeerKey> All
        => JsonStore.Read(FilePath, new List<PeerKey>());

    public bool IsTrusted(PeerKey key)
    {
        lock (gate)
        {
            // A host matches case-insensitively and only together with its port, so one host on
            // two ports is two separate entries.
            PeerKey? known = All.FirstOrDefault(x => x.Host.Equals(key.Host, StringComparison.OrdinalIgnoreCase) && x.Port == key.Port);
            if (known is null) return false;
            // A differing algorithm or fingerprint throws instead of returning false, so a changed
            // key stops the connection and Trust cannot overwrite it. FixedTimeEquals returns
            // false when the lengths differ.
            if (known.Algorithm != key.Algorithm || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(known.Fingerprint), System.Text.Encoding.UTF8.GetBytes(key.Fingerprint)))
                throw new System.Security.SecurityException(TextCatalog.T("SUNUCU ANAHTARI DEĞİŞTİ. Bağlantı durduruldu; yöneticinizle fingerprint doğrulayın."));
            return true;
        }
    }
    public void Trust(PeerKey key)
    {
        lock (gate)
        {
            // The lock is reentrant, so this nested call is allowed. A known key makes Trust a
            // no-op, and a changed key throws before anything is written.
            if (IsTrusted(key)) return;
            List<PeerKey> all = All.ToList(); all.Add(key);
            CredentialVault.AtomicBytes(FilePath, JsonSerializer.SerializeToUtf8Bytes(all));
        }
    }
}

/// <summary>
/// Secrets are DPAPI blobs named by GUID. The index maps a profile Id to every credential key it
/// was saved under. A file named by the profile Id itself is the older layout that Save(profile)
/// removes.
/// </summary>
public static class CredentialVault
{
    /// <summary>
    /// A null file entry means that file did not exist, and a null Index means there was no index
    /// file.
    /// </summary>
    internal sealed record Snapshot(Dictionary<Guid, byte[]?> Files, byte[]? Index);
    private static readonly object ProfileGate = new();
    private static string IndexPath => Path.Combine(Paths.DataRoot, "credentials", "index.json");

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Length; public IntPtr Data; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Encrypts through DPAPI with no extra entropy, or decrypts when decrypt is true. The finally
    /// block zeroes both unmanaged buffers before freeing them, even when the call fails.
    /// </summary>
    private static byte[] Protect(byte[] bytes, bool decrypt)
    {
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Marshal.Copy(bytes, 0, input.Data, bytes.Length);
        Blob output = default;
        try
        {
            bool ok = decrypt
                ? CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out output)
                : CryptProtectData(ref input, "RIFT credential", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out output);
            if (!ok) throw new System.Security.SecurityException(TextCatalog.T("Windows DPAPI işlemi başarısız."));
            byte[] result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, output.Length); return result;
        }
        finally { for (int i = 0; i < input.Length; i++) Marshal.WriteByte(input.Data, i, 0); Marshal.FreeHGlobal(input.Data); if (output.Data != 0) { for (int i = 0; i < output.Length; i++) Marshal.WriteByte(output.Data, i, 0); LocalFree(output.Data); } }
    }
    private static string Location(Guid id) => Path.Combine(Paths.DataRoot, "credentials", $"{id}.bin");
    public static void Save(Guid id, string secret)
    {
        byte[] plain = Encoding.UTF8.GetBytes(secret);
        // The plaintext array is zeroed whether or not encryption succeeds.
        try { lock (ProfileGate) { Directory.CreateDirectory(Path.GetDirectoryName(Location(id))!); Paths.NoReparse(Location(id)); AtomicBytes(Location(id), Protect(plain, false)); } }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }
    public static string? Read(Guid id)
    {
        lock (ProfileGate)
        {
            Paths.NoReparse(Location(id));
            byte[]? encrypted = ReadOptional(Location(id));
            // A missing file returns null, while one that fails to decrypt throws from Protect.
            if (encrypted is null) return null;
            byte[] plain = Protect(encrypted, true);
            try { return Encoding.UTF8.GetString(plain); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        }
    }
    public static void Delete(Guid id)
    { lock (ProfileGate) { Paths.NoReparse(Location(id)); if (File.Exists(Location(id))) File.Delete(Location(id)); } }

    /// <summary>
    /// Uses only the current credential key, so alias files and the legacy file are not consulted.
    /// </summary>
    public static string? Read(ConnectionProfile profile) => Read(ConnectionIdentity.CredentialKey(profile));
    public static bool HasLegacy(ConnectionProfile profile) => File.Exists(Location(profile.Id));
    public static void Save(ConnectionProfile profile, string secret)
    {
        lock (ProfileGate)
        {
            // The secret is written first, then the index, and the legacy file is deleted last, so
            // an exception at any step leaves the legacy file in place.
            var index = JsonStore.Read(IndexPath, new Dictionary<Guid, List<Guid>>());
            Guid key = ConnectionIdentity.CredentialKey(profile);
            Save(key, secret);
            // For example, a profile saved under key A and later under key B gets the index entry
            // [A, B]. A's file stays until Delete(profile).
            if (!index.TryGetValue(profile.Id, out var aliases)) index[profile.Id] = aliases = [];
            if (!aliases.Contains(key)) aliases.Add(key);
            AtomicBytes(IndexPath, JsonSerializer.SerializeToUtf8Bytes(index)); Delete(profile.Id);
        }
    }
    public static void Delete(ConnectionProfile profile)
    {
        lock (ProfileGate)
        {
            var index = JsonStore.Read(IndexPath, new Dictionary<Guid, List<Guid>>());
            if (index.Remove(profile.Id, out List<Guid>? aliases))
                foreach (Guid alias in aliases) Delete(alias);
            Delete(ConnectionIdentity.CredentialKey(profile)); Delete(profile.Id);
            // The folder is created first so the index can be written even when nothing was ever
            // saved.
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!); AtomicBytes(IndexPath, JsonSerializer.SerializeToUtf8Bytes(index));
        }
    }

    /// <summary>
    /// Capture and Restore take no lock themselves, so callers wrap them here to keep other vault
    /// operations from interleaving.
    /// </summary>
    internal static T Exclusive<T>(Func<T> work) { lock (ProfileGate) return work(); }

    internal static byte[] SealJournal(byte[] data, bool decrypt) => Protect(data, decrypt);
    /// <summary>
    /// Returns null for a missing file or folder, and throws when the file exceeds limit, which is
    /// 1 MiB by default.
    /// </summary>
    private static byte[]? ReadOptional(string path, int limit = 1024 * 1024)
    {
        Paths.NoReparse(path);
        try { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); if (input.Length > limit) throw new InvalidDataException("Credential recovery file size limit"); var bytes = new byte[checked((int)input.Length)]; input.ReadExactly(bytes); return bytes; }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    internal static Snapshot Capture(ConnectionProfile profile, ConnectionProfile? previous)
    {
        byte[]? indexBytes = ReadOptional(IndexPath);
        Dictionary<Guid, List<Guid>> index = indexBytes is null ? [] : JsonSerializer.Deserialize<Dictionary<Guid, List<Guid>>>(indexBytes) ?? throw new InvalidDataException("Invalid credential index");
        // Captures every indexed alias of the profile, its legacy Id, its current key and the
        // previous profile's key. Distinct leaves a single entry when any of these keys coincide.
        Guid[] keys = [.. (index.GetValueOrDefault(profile.Id) ?? []), profile.Id, ConnectionIdentity.CredentialKey(profile), .. previous is null ? Array.Empty<Guid>() : [ConnectionIdentity.CredentialKey(previous)]];
        return CaptureFiles([.. keys.Distinct()], indexBytes);
    }
    private static Snapshot CaptureFiles(Guid[] keys, byte[]? index)
    {
        // Allows at most 1024 keys, and the index plus all files may total at most 4 MiB. For
        // example, a 10 KiB index and three 2 KiB files count as 16 KiB, and an absent file is
        // recorded as null.
        if (keys.Length > 1024) throw new InvalidDataException("Credential recovery index limit");
        var files = new Dictionary<Guid, byte[]?>(); long total = index?.Length ?? 0;
        foreach (Guid key in keys) { byte[]? bytes = ReadOptional(Location(key)); total += bytes?.Length ?? 0; if (total > 4L * 1024 * 1024) throw new InvalidDataException("Credential recovery snapshot size limit"); files.Add(key, bytes); }
        return new(files, index);
    }
    internal static Snapshot CaptureExact(IEnumerable<Guid> ids) => CaptureFiles([.. ids.Distinct()], ReadOptional(IndexPath));
    /// <summary>
    /// Files are put back first and the index last.
    /// </summary>
    internal static void Restore(Snapshot snapshot)
    {
        if (snapshot.Files.Count > 1024) throw new InvalidDataException("Credential recovery index limit");
        foreach (var item in snapshot.Files) RestoreBytes(Location(item.Key), item.Value);
        RestoreBytes(IndexPath, snapshot.Index);
    }
    internal static void RestoreBytes(string path, byte[]? original)
    {
        Paths.NoReparse(path);
        byte[]? current = ReadOptional(path, 8 * 1024 * 1024);
        // Nothing is written when the current and snapshot bytes match, including when both are
        // absent. A null snapshot deletes the file.
        if ((current is null && original is null) || (current is not null && original is not null && current.AsSpan().SequenceEqual(original))) return;
        if (original is null) { File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); AtomicBytes(path, original);
    }
    /// <summary>
    /// Writes a uniquely named temp file beside the target, forces it to disk with write-through
    /// and Flush(true), then moves it over the target. The finally block removes the temp file only
    /// if the move did not happen.
    /// </summary>
    internal static void AtomicBytes(string path, byte[] bytes)
    {
        Paths.NoReparse(path);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { output.Write(bytes); output.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public static class PrivateKeyPolicy
{
    /// <summary>
    /// Accepts only a local file whose allow rules, inherited ones included, grant read access to
    /// no SID besides the current user and three fixed well-known SIDs; deny rules are not
    /// considered. Full paths starting with two backslashes, such as network shares, are rejected
    /// first. ListDirectory has the same value as ReadData, so it catches any rule that lets the
    /// file's data be read. The method only reports and never changes permissions.
    /// </summary>
    public static void Validate(string path)
    {
        Paths.NoReparse(path);
        if (System.IO.Path.GetFullPath(path).StartsWith(@"\\", StringComparison.Ordinal)) throw new System.Security.SecurityException(TextCatalog.T("Private key yerel ve erişimi sınırlı bir Windows dosyasında olmalı."));
        var identity = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new System.Security.SecurityException(TextCatalog.T("Windows kullanıcı kimliği alınamadı."));
        var allowed = new HashSet<string>(StringComparer.Ordinal) { identity.Value, "S-1-5-18", "S-1-5-32-544", "S-1-3-4" };
        var acl = new FileInfo(path).GetAccessControl();
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow && rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.ListDirectory) && !allowed.Contains(rule.IdentityReference.Value))
                throw new System.Security.SecurityException(TextCatalog.T("Private key başka Windows kullanıcıları tarafından okunabiliyor. Dosyanın Güvenlik izinlerini sınırlandırın; RIFT izinleri otomatik değiştirmez."));
    }
}
