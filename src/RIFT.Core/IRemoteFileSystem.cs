/*
 * Abstracts the remote file operations the tool relies on: listing, stat stamps, streamed reads
 * and writes, existence checks, rename, directory creation and deletion.
 */
namespace RIFT.Core;

public interface IRemoteFileSystem : IAsyncDisposable
{
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default);
    Task<FileStamp> StatAsync(string path, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(string path, CancellationToken ct = default);
    Task<Stream> OpenWriteAsync(string path, bool resume, CancellationToken ct = default);
    Task<bool> ExistsAsync(string path, CancellationToken ct = default);
    Task RenameAsync(string source, string target, CancellationToken ct = default);
    Task CreateDirectoryAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// The directory flag tells the implementation which kind of entry it removes.
    /// </summary>
    Task DeleteAsync(string path, bool directory, CancellationToken ct = default);
}
