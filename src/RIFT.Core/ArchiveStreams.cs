/*
 * Describe archive transfers in both directions. Each one exposes a content stream and a count of
 * wire bytes, and completion either yields evidence or accepts it.
 */
namespace RIFT.Core;

public interface IRemoteArchive : IAsyncDisposable
{
    Stream Content { get; }
    long WireBytes { get; }
    IReadOnlyList<ArchiveEvidence> Evidence { get; }
    Task CompleteAsync(CancellationToken ct = default);
}

public interface IRemoteArchiveUpload : IAsyncDisposable
{
    Stream Content { get; }
    long WireBytes { get; }
    Task CompleteAsync(IReadOnlyList<ArchiveEvidence> evidence, CancellationToken ct = default);
}
