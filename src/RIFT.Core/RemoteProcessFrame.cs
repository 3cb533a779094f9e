/*
 * Pairs a channel byte with a block of bytes received on that channel.
 */
namespace RIFT.Core;

public sealed record RemoteProcessFrame(byte Channel, ReadOnlyMemory<byte> Data);
