/*
 * Builds SSH.NET connection settings from a profile, checks each server host key against a trust
 * store or asks the user, and opens SFTP or terminal clients. RemoteConnection then wraps one
 * SftpClient so every read, write and change first confirms that the exact path is a plain file or
 * directory. ConnectAsync and ConnectTerminalAsync call Info, attach Guard, connect, and then call
 * Negotiated to record the cipher and key exchange in Security. Key sources created by Info are
 * tracked until Release or the factory's Dispose frees them, whichever comes first.
 */
using Renci.SshNet;
using RIFT.Security;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Renci.SshNet.Common;
using RIFT.Core;
using RIFT.SshBridge;
using System.Globalization;

namespace RIFT.Sftp;

/// <summary>
/// Holds the credentials and route for one server and hands out connections for it; every client it
/// creates shares the trust store, the approval callback and the Security record.
/// </summary>
public sealed class ConnectionFactory(ConnectionProfile profile, string? secret, TrustStore trust, Func<PeerKey, bool> approve, Func<IPrivateKeySource>? agentProvider = null, Func<CancellationToken, Task<(string Host, int Port)>>? route = null, IDisposable? routeLifetime = null) : IDisposable
{
    private ConnectionProfile profile = profile;
    private string? secret = secret;
    private readonly TrustStore trust = trust;
    private readonly Func<PeerKey, bool> approve = approve;
    private readonly Func<IPrivateKeySource>? agentProvider = agentProvider;
    private readonly Func<CancellationToken, Task<(string Host, int Port)>>? route = route;
    private IDisposable? routeLifetime = routeLifetime;
    /// <summary>
    /// Used as a set, since the byte value is ignored, of private-key sources created by Info and
    /// not yet freed; Release and Dispose both use TryRemove, so each source is disposed exactly
    /// once.
    /// </summary>
    private readonly ConcurrentDictionary<IDisposable, byte> keySources = new();
    private bool disposed;
    /// <summary>
    /// Serializes Info, UpdateAuthentication and Dispose so profile and secret are read as a
    /// matching pair and no key source is created after disposal.
    /// </summary>
    private readonly object authenticationGate = new();

    public ConnectionProfile Profile => profile;
    /// <summary>
    /// Written by the host-key callback and then completed by Negotiated; all connections from this
    /// factory share it, so the last handshake wins.
    /// </summary>
    public SessionSecurity? Security { get; private set; }
    public ConnectionInfo Info(string? host = null, int? port = null)
    {
        lock (authenticationGate)
        {
            // The disposal check sits inside the lock, so Dispose cannot run between this check
            // and keySources.TryAdd below.
            Paths.Profile(profile); ObjectDisposedException.ThrowIf(disposed, this);
            AuthenticationMethod authentication; ConnectionInfo info;
            if (profile.Authentication == AuthenticationKind.PrivateKey)
            {
                if (string.IsNullOrWhiteSpace(profile.PrivateKeyPath)) throw new System.Security.SecurityException(TextCatalog.T("Private key seçin."));
                PrivateKeyPolicy.Validate(profile.PrivateKeyPath);
                // An empty or null secret loads the key without a passphrase; the source is
                // recorded so that Release or Dispose frees it.
                var key = new ModernPrivateKeySource(string.IsNullOrEmpty(secret) ? new PrivateKeyFile(profile.PrivateKeyPath) : new PrivateKeyFile(profile.PrivateKeyPath, secret)); keySources.TryAdd(key, 0);
                authentication = new PrivateKeyAuthenticationMethod(profile.Username, key);
            }
            else if (profile.Authentication == AuthenticationKind.Agent)
                authentication = new PrivateKeyAuthenticationMethod(profile.Username, agentProvider?.Invoke() ?? new AgentKeySource("openssh-ssh-agent", profile.AgentFingerprint));
            else authentication = new PasswordAuthenticationMethod(profile.Username, secret);
            // The host and port may come from the route, while the username and authentication
            // always come from the profile.
            info = new(host ?? profile.Host, port ?? profile.Port, profile.Username, authentication) { Timeout = TimeSpan.FromSeconds(20) };
            // ToArray copies the names first because removing keys while enumerating the
            // dictionary would throw. "group1-" removes group1 exchanges but keeps
            // "diffie-hellman-group14-sha256", since there a "4" follows "group1".
            foreach (string a in info.KeyExchangeAlgorithms.Keys.Where(x => x.Contains("sha1") || x.Contains("group1-")).ToArray()) info.KeyExchangeAlgorithms.Remove(a);
            // Matches by substring, so "aes128-cbc" is removed and "aes128-ctr" stays.
            foreach (string a in info.Encryptions.Keys.Where(x => x.Contains("cbc") || x.Contains("3des") || x.Contains("arcfour")).ToArray()) info.Encryptions.Remove(a);
            // Matches exact names only, so "rsa-sha2-256" and "rsa-sha2-512" remain available.
            foreach (string a in info.HostKeyAlgorithms.Keys.Where(x => x is "ssh-rsa" or "ssh-dss").ToArray()) info.HostKeyAlgorithms.Remove(a);
            // Any MAC whose name contains md5 or sha1 is removed, including the -etm variants,
            // while "hmac-sha2-256" stays.
            foreach (string a in info.HmacAlgorithms.Keys.Where(x => x.Contains("md5") || x.Contains("sha1")).ToArray()) info.HmacAlgorithms.Remove(a);
            return info;
        }
    }
    /// <summary>
    /// Swaps the credentials only when ConnectionIdentity.SameRoute accepts the new profile; later
    /// Info calls use the new values, and clients that are already open keep theirs.
    /// </summary>
    public void UpdateAuthentication(ConnectionProfile updated, string? updatedSecret)
    {
        Paths.Profile(updated);
        lock (authenticationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!ConnectionIdentity.SameRoute(profile, updated)) throw new InvalidOperationException(TextCatalog.T("Farklı sunucu kimliği açık oturuma uygulanamaz."));
            profile = updated; secret = updatedSecret;
        }
    }
    /// <summary>
    /// CanTrust is set to false first, so declining, returning early or throwing all leave the key
    /// rejected and the connect fails. The fingerprint is "SHA256:" plus unpadded base64 of the
    /// SHA-256 of the raw key. The peer is keyed by the profile's host and port even when a route
    /// supplies a different address.
    /// </summary>
    public void Guard(BaseClient client)
    {
        client.KeepAliveInterval = TimeSpan.FromSeconds(20);
        client.HostKeyReceived += (_, e) =>
        {
            e.CanTrust = false;
            PeerKey peer = new(profile.Host, profile.Port, e.HostKeyName, "SHA256:" + Convert.ToBase64String(SHA256.HashData(e.HostKey)).TrimEnd('='), Convert.ToBase64String(e.HostKey));
            if (!trust.IsTrusted(peer))
            {
                // When the user declines, nothing is stored; when the user approves, the key is
                // saved so later connects skip the prompt.
                if (!approve(peer)) return;
                trust.Trust(peer);
            }
            e.CanTrust = true;
            // Keeps the previous cipher and key exchange until Negotiated overwrites them for this
            // session.
            Security = new(profile.Host, profile.Port, peer.Fingerprint, peer.Algorithm, Security?.Cipher ?? "", Security?.KeyExchange ?? "");
        };
    }
    private void Negotiated(BaseClient client)
    {
        // Throws when the host-key callback never accepted a key and so never set Security.
        SessionSecurity current = Security ?? throw new System.Security.SecurityException(TextCatalog.T("Sunucu kimliği doğrulanmadı."));
        Security = current with { Cipher = client.ConnectionInfo.CurrentServerEncryption ?? "", KeyExchange = client.ConnectionInfo.CurrentKeyExchangeAlgorithm ?? "" };
    }
    /// <summary>
    /// Resolves the route first, then builds settings for that target. The cleanup handed to
    /// RemoteConnection calls Release(info) when the connection is disposed.
    /// </summary>
    public async Task<RemoteConnection> ConnectAsync(CancellationToken ct = default)
    {
        (string Host, int Port) target = route is null ? (profile.Host, profile.Port) : await route(ct);
        ConnectionInfo info = Info(target.Host, target.Port);
        // Uses a 256 KiB buffer and a 45-second timeout per operation.
        SftpClient client = new(info) { BufferSize = 1024 * 256, OperationTimeout = TimeSpan.FromSeconds(45) };
        Guard(client);
        // Any failure, including Negotiated throwing, disposes the client and releases key
        // material before the exception is rethrown.
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            Negotiated(client);
            return new RemoteConnection(client, () => Release(info));
        }
        catch { client.Dispose(); Release(info); throw; }
    }
    /// <summary>
    /// On success the caller owns the SshClient and Release is never called for it, so its tracked
    /// key sources stay alive until the factory is disposed.
    /// </summary>
    public async Task<SshClient> ConnectTerminalAsync(CancellationToken ct = default)
    {
        (string Host, int Port) target = route is null ? (profile.Host, profile.Port) : await route(ct);
        ConnectionInfo info = Info(target.Host, target.Port);
        SshClient client = new(info);
        Guard(client);
        try { await client.ConnectAsync(ct).ConfigureAwait(false); Negotiated(client); return client; }
        catch { client.Dispose(); Release(info); throw; }
    }
    /// <summary>
    /// Disposes every authentication method, but a key file only if it is still in keySources, so a
    /// source that Dispose already freed is not freed again.
    /// </summary>
    public void Release(ConnectionInfo info)
    {
        foreach (AuthenticationMethod method in info.AuthenticationMethods)
        {
            if (method is PrivateKeyAuthenticationMethod key)
                foreach (IDisposable source in key.KeyFiles.OfType<IDisposable>())
                    if (keySources.TryRemove(source, out _)) source.Dispose();
            method.Dispose();
        }
    }
    /// <summary>
    /// Only the first call does the work. The secret reference is replaced with an empty string,
    /// and routeLifetime is disposed outside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (authenticationGate)
        {
            if (disposed) return;
            disposed = true;
            secret = ""; foreach (IDisposable source in keySources.Keys) if (keySources.TryRemove(source, out _)) source.Dispose();
        }
        routeLifetime?.Dispose();
    }
}

/// <summary>
/// Exposes one SftpClient as a file system; the optional cleanup runs once after the client is
/// disposed.
/// </summary>
public sealed class RemoteConnection(SftpClient client, Action? cleanup = null) : IRemoteFileSystem, IAsyncDisposable, IRemotePermissions, IRemoteSpace
{
    private readonly SftpClient client = client;
    private readonly Action? cleanup = cleanup;
    /// <summary>
    /// An int so DisposeAsync can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Each access builds a new SftpStudioStore over the same client.
    /// </summary>
    public SftpStudioStore Studio => new(client);
    /// <summary>
    /// Reports false after disposal, or when the client throws ObjectDisposedException while being
    /// queried.
    /// </summary>
    public bool IsConnected { get { try { return Volatile.Read(ref disposed) == 0 && client.IsConnected; } catch (ObjectDisposedException) { return false; } } }
    public string WorkingDirectory => client.WorkingDirectory;
    /// <summary>
    /// StatAsync first rejects links and special files; then the capacity figures are
    /// sanity-checked.
    /// </summary>
    public async Task<RemoteSpace> ReadSpaceAsync(string path, CancellationToken ct = default)
    {
        await StatAsync(path, ct).ConfigureAwait(false);
        Renci.SshNet.Sftp.SftpFileSystemInformation info = await client.GetStatusAsync(Paths.Remote(path), ct).ConfigureAwait(false);
        if (info.BlockSize == 0 || info.AvailableBlocks > info.TotalBlocks || info.MaxNameLenght == 0) throw new System.Security.SecurityException("Invalid remote filesystem capacity");
        // Checked arithmetic throws OverflowException instead of wrapping; for example, 1000
        // blocks of 4096 bytes gives 4,096,000 bytes.
        checked { return new(info.TotalBlocks * info.BlockSize, info.AvailableBlocks * info.BlockSize, info.IsReadOnly, info.MaxNameLenght); }
    }
    /// <summary>
    /// The directory itself must pass StatAsync, but entries inside it are listed even when they
    /// are links and are marked 'l'. The link test comes before the directory test, and anything
    /// that is neither a file nor a directory gets '?'.
    /// </summary>
    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        await StatAsync(path, ct);
        List<RemoteEntry> rows = [];
        await foreach (Renci.SshNet.Sftp.ISftpFile file in client.ListDirectoryAsync(Paths.Remote(path), ct).ConfigureAwait(false))
            if (file.Name is not "." and not "..") rows.Add(new(file.Name, Paths.Remote(file.FullName), file.IsDirectory, file.IsSymbolicLink, file.Length, file.LastWriteTimeUtc, RemotePermissions.Format(Mode(file.Attributes), file.IsSymbolicLink ? 'l' : file.IsDirectory ? 'd' : file.IsRegularFile ? '-' : '?')));
        return rows;
    }
    /// <summary>
    /// Rejects the entry when it is a link or when the server reports a full name different from
    /// the normalized request, then allows only regular files and directories.
    /// </summary>
    private async Task<Renci.SshNet.Sftp.ISftpFile> SafeEntryAsync(string path, CancellationToken ct)
    {
        path = Paths.Remote(path);
        // GetAsync can transparently follow a link to a different target.
        // Never ask for a preview/mutation target that the server can silently
        // redirect outside the exact path approved by the user.
        Renci.SshNet.Sftp.ISftpFile entry = await client.GetAsync(path, ct).ConfigureAwait(false);
        if (entry.IsSymbolicLink || !Paths.Remote(entry.FullName).Equals(path, StringComparison.Ordinal)) throw new System.Security.SecurityException(TextCatalog.T("Sembolik bağlantı aktarımı desteklenmiyor."));
        if (!entry.IsRegularFile && !entry.IsDirectory) throw new System.Security.SecurityException(TextCatalog.T("Özel uzak dosya türü aktarım için desteklenmiyor."));
        return entry;
    }
    /// <summary>
    /// Returns size and last write time; other methods call it as a gate before they act.
    /// </summary>
    public async Task<FileStamp> StatAsync(string path, CancellationToken ct = default) { var file = await SafeEntryAsync(path, ct); return new(file.Length, file.LastWriteTimeUtc); }
    /// <summary>
    /// Packs the attribute flags into Unix mode bits. For example, owner read and write plus group
    /// and others read gives 0x100|0x080|0x020|0x004 = 0x1A4, which is octal 644.
    /// </summary>
    private static int Mode(Renci.SshNet.Sftp.SftpFileAttributes attributes) => (attributes.IsUIDBitSet ? 0x800 : 0) | (attributes.IsGroupIDBitSet ? 0x400 : 0) | (attributes.IsStickyBitSet ? 0x200 : 0) | (attributes.OwnerCanRead ? 0x100 : 0) | (attributes.OwnerCanWrite ? 0x080 : 0) | (attributes.OwnerCanExecute ? 0x040 : 0) | (attributes.GroupCanRead ? 0x020 : 0) | (attributes.GroupCanWrite ? 0x010 : 0) | (attributes.GroupCanExecute ? 0x008 : 0) | (attributes.OthersCanRead ? 0x004 : 0) | (attributes.OthersCanWrite ? 0x002 : 0) | (attributes.OthersCanExecute ? 0x001 : 0);
    /// <summary>
    /// Captures path, mode, owner, group, type and stamp; SetPermissionsAsync compares these
    /// snapshots to detect changes made after the preview.
    /// </summary>
    private static RemotePermissions PermissionSnapshot(Renci.SshNet.Sftp.ISftpFile file)
    {
        if (!file.IsDirectory && !file.IsRegularFile) throw new System.Security.SecurityException(TextCatalog.T("Yalnızca normal dosya ve klasörlerin izinleri değiştirilebilir."));
        return new(Paths.Remote(file.FullName), Mode(file.Attributes), (uint)file.Attributes.UserId, (uint)file.Attributes.GroupId, file.IsDirectory, new(file.Length, file.LastWriteTimeUtc));
    }
    public async Task<RemotePermissions> ReadPermissionsAsync(string path, CancellationToken ct = default) => PermissionSnapshot(await SafeEntryAsync(path, ct));
    /// <summary>
    /// ordinaryBits covers only the nine rwx bits; setuid, setgid and sticky are copied from
    /// expected. For example, expected 0x9ED (octal 4755) with bits 0x1A4 gives 0x9A4 (octal 4644).
    /// </summary>
    public async Task<RemotePermissions> SetPermissionsAsync(RemotePermissions expected, int ordinaryBits, CancellationToken ct = default)
    {
        if (ordinaryBits is < 0 or > 0x1FF) throw new ArgumentOutOfRangeException(nameof(ordinaryBits));
        Renci.SshNet.Sftp.ISftpFile entry = await SafeEntryAsync(expected.Path, ct).ConfigureAwait(false);
        if (PermissionSnapshot(entry) != expected) throw new IOException(TextCatalog.T("Dosya veya izinleri önizlemeden sonra değişti. Değişiklik uygulanmadı; izinler ekranını yeniden açın."));
        int mode = (expected.Mode & 0xE00) | ordinaryBits;
        // When nothing would change, no request is sent.
        if (mode == expected.Mode) return expected;
        ct.ThrowIfCancellationRequested();
        // The visible mode is octal, so convert the one authorized value here.
        short sshNetMode = short.Parse(Convert.ToString(mode, 8), CultureInfo.InvariantCulture);
        // The value passed is the decimal number whose digits spell the octal mode, so mode 420
        // becomes "644" and then 644.
        await Task.Run(() => entry.SetPermissions(sshNetMode)).ConfigureAwait(false);
        // Re-reads the entry afterwards; besides the mode, the owner, group, type, size and write
        // time must all be unchanged.
        RemotePermissions actual = await ReadPermissionsAsync(expected.Path).ConfigureAwait(false);
        if (actual.Mode != mode || actual.OwnerId != expected.OwnerId || actual.GroupId != expected.GroupId || actual.IsDirectory != expected.IsDirectory || actual.Stamp != expected.Stamp) throw new IOException(TextCatalog.T("İzin isteği gönderildi ancak sonuç doğrulanamadı. Güncel özellikleri yeniden kontrol edin."));
        return actual;
    }
    private async Task<Renci.SshNet.Sftp.ISftpFile?> FindEntryAsync(string path, CancellationToken ct)
    {
        // Splits the path at the last slash, so "/a/b" gives parent "/a" and name "b", while "/b"
        // gives i=0 and parent "/". The parent must pass StatAsync.
        path = Paths.Remote(path); int i = path.LastIndexOf('/'); string parent = i == 0 ? "/" : path[..i], name = path[(i + 1)..]; await StatAsync(parent, ct);
        // Finds the name in the parent's listing rather than following it, and returns null when
        // the name is absent.
        await foreach (Renci.SshNet.Sftp.ISftpFile file in client.ListDirectoryAsync(parent, ct)) if (file.Name == name)
        {
            if (Paths.Remote(file.FullName) != path) throw new System.Security.SecurityException(TextCatalog.T("Sembolik bağlantı aktarımı desteklenmiyor."));
            return file;
        }
        return null;
    }
    /// <summary>
    /// A direct lookup is accepted only for a non-link with an exact name. A link, or a dangling
    /// link that reports not found, falls back to the parent listing, which returns the link entry
    /// itself, so a rename or delete acts on the link and not on its target.
    /// </summary>
    private async Task<Renci.SshNet.Sftp.ISftpFile> MutationEntryAsync(string path, CancellationToken ct)
    {
        path = Paths.Remote(path);
        try
        {
            var file = await client.GetAsync(path, ct);
            if (!file.IsSymbolicLink && Paths.Remote(file.FullName) == path) return file;
        }
        catch (Renci.SshNet.Common.SftpPathNotFoundException) { }
        return await FindEntryAsync(path, ct) ?? throw new Renci.SshNet.Common.SftpPathNotFoundException("Remote entry was not found.");
    }
    public async Task<System.IO.Stream> OpenReadAsync(string path, CancellationToken ct = default)
    {
        // StatAsync runs first so a link or special file is refused before any stream is opened.
        await StatAsync(path, ct);
        return await client.OpenAsync(Paths.Remote(path), FileMode.Open, FileAccess.Read, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Checks that the parent directory exists and is a plain directory, using the same split as
    /// FindEntryAsync.
    /// </summary>
    private async Task<FileStamp> ParentAsync(string path, CancellationToken ct)
    {
        path = Paths.Remote(path);
        int i = path.LastIndexOf('/');
        return await StatAsync(i == 0 ? "/" : path[..i], ct).ConfigureAwait(false);
    }
    public async Task<System.IO.Stream> OpenWriteAsync(string path, bool resume, CancellationToken ct = default)
    {
        // Resuming requires an existing regular file, opened without truncation; a new write uses
        // CreateNew, so an existing file makes the open fail instead of being overwritten.
        if (resume) await StatAsync(path, ct); else await ParentAsync(path, ct);
        return await client.OpenAsync(Paths.Remote(path), resume ? FileMode.Open : FileMode.CreateNew, FileAccess.Write, ct).ConfigureAwait(false);
    }
    public Task<bool> ExistsAsync(string path, CancellationToken ct = default) => client.ExistsAsync(Paths.Remote(path), ct);
    /// <summary>
    /// The source goes through MutationEntryAsync, the target's parent must be a plain directory,
    /// and an existing target is refused. MoveTo is synchronous, so it runs on the thread pool.
    /// </summary>
    public async Task RenameAsync(string source, string target, CancellationToken ct = default)
    {
        var entry = await MutationEntryAsync(source, ct);
        await ParentAsync(target, ct);
        if (await ExistsAsync(target, ct)) throw new IOException(TextCatalog.T("Hedef zaten var; üzerine yazılmadı."));
        ct.ThrowIfCancellationRequested();
        await Task.Run(() => entry.MoveTo(Paths.Remote(target)), ct);
    }
    public async Task CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        await ParentAsync(path, ct);
        // The listing-based lookup also sees links and dangling links under the new name, which
        // ExistsAsync might resolve differently.
        if (await FindEntryAsync(path, ct) is not null) throw new IOException(TextCatalog.T("Hedef zaten var; üzerine yazılmadı."));
        await client.CreateDirectoryAsync(Paths.Remote(path), ct);
    }
    public async Task DeleteAsync(string path, bool directory, CancellationToken ct = default)
    { var entry = await MutationEntryAsync(path, ct); if (entry.IsDirectory != directory) throw new IOException("Remote entry type changed."); await entry.DeleteAsync(ct); }
    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal happen once; the finally block runs cleanup even when
        // client.Dispose throws, and both run off the caller's thread.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await Task.Run(() => { try { client.Dispose(); } finally { cleanup?.Invoke(); } });
    }
}
