/*
 * Declares shared enums for remote app kinds and transfer modes, directions and states, plus async
 * interfaces whose members all take an optional cancellation token and return tasks.
 */
namespace RIFT.Core;

public enum RemoteAppKind
{
    Codex,
    Claude,
    Chrome,
    Probe,
}

public enum TransferMode
{
    Eco,
    Balanced,
    Performance,
    Turbo,
    Custom,
}

public enum TransferDirection
{
    Download,
    Upload,
}

public enum TransferState
{
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>
/// Extends IAsyncDisposable, so callers release an instance with DisposeAsync.
/// </summary>
public interface IRemoteProcess : IAsyncDisposable
{
    Task SendAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default);

    /// <summary>
    /// Takes a receive callback that gets each RemoteProcessFrame with a cancellation token.
    /// </summary>
    Task ReadAsync(
        Func<RemoteProcessFrame, CancellationToken, Task> receive,
        CancellationToken ct = default);
}

public interface IRemotePermissions
{
    Task<RemotePermissions> ReadPermissionsAsync(
        string path,
        CancellationToken ct = default);

    /// <summary>
    /// Takes a RemotePermissions value and an int of bits, not a path.
    /// </summary>
    Task<RemotePermissions> SetPermissionsAsync(
        RemotePermissions expected,
        int ordinaryBits,
        CancellationToken ct = default);
}

public interface IRemoteSpace
{
    Task<RemoteSpace> ReadSpaceAsync(
        string path,
        CancellationToken ct = default);
}
