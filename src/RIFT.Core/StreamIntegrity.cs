/*
 * Hashes exactly a given number of bytes from a stream with SHA-256. It fails if the stream ends
 * early or still has data after that count. The pooled buffer is cleared before it is returned to
 * the pool.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;

namespace RIFT.Core;

public static class StreamIntegrity
{
    public static async Task<byte[]> Sha256Async(Stream stream, long count, CancellationToken ct = default)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);
        try
        {
            while (count > 0)
            {
                // The cast cannot overflow because Math.Min caps the length at the buffer size.
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), ct);
                if (read == 0) throw new IOException(TextCatalog.T("Hash sırasında dosya kısaldı."));
                hash.AppendData(buffer, 0, read);
                count -= read;
            }
            // One extra single-byte read confirms the stream is exhausted, so a count of 0 still
            // throws on a non-empty stream.
            if (await stream.ReadAsync(buffer.AsMemory(0, 1), ct) > 0) throw new IOException(TextCatalog.T("Hash sırasında dosya büyüdü."));
            return hash.GetHashAndReset();
        }
        finally { ArrayPool<byte>.Shared.Return(buffer, clearArray: true); }
    }
}
