/*
 * Holds a remote volume's total and free bytes, its read-only state and its maximum name length in
 * bytes.
 */
namespace RIFT.Core;

public sealed record RemoteSpace(ulong TotalBytes, ulong AvailableBytes, bool ReadOnly, ulong MaximumNameBytes);
