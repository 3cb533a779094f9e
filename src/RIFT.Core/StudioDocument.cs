/*
 * Loads, checks and re-encodes small UTF-8 text files for the built-in editor, keeping their
 * byte-order mark and newline style. ReadBoundedAsync gathers raw bytes under the 512 KB cap.
 * Decode turns those bytes into a document with a hash and a stamp, and Encode turns edited text
 * back into bytes in the original style. SameVersion compares two snapshots so callers can tell
 * whether the file changed since it was opened; StudioConflictException carries the current
 * snapshot.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RIFT.Core;

public sealed record StudioMetadata(int Mode, uint Owner, uint Group);

public sealed record StudioDocument(string Path, string Text, string Sha256, FileStamp Stamp, bool Bom, string NewLine, StudioMetadata? Metadata = null)
{
    public static async Task<byte[]> ReadBoundedAsync(Stream stream, CancellationToken ct = default)
    {
        using var result = new MemoryStream();
        var chunk = new byte[32 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            if (read == 0) break;
            // The check runs before writing, so a stream of exactly 524288 bytes passes and one
            // byte more throws without buffering past the cap.
            if (result.Length + read > MaximumBytes) throw new IOException(TextCatalog.T("Dahili editör en fazla 512 KB UTF-8 metin açar."));
            result.Write(chunk, 0, read);
        }
        return result.ToArray();
    }

    /// <summary>
    /// The empty entry accepts names with no extension, including names that end in a dot.
    /// </summary>
    public static bool CanEdit(string name) => new[] { ".txt", ".json", ".js", ".jsx", ".ts", ".tsx", ".py", ".css", ".html", ".htm", ".svg", ".xml", ".ini", ".conf", ".config", ".log", ".md", ".sql", ".yaml", ".yml", ".sh", ".env", ".cs", ".cpp", ".c", ".h", ".rs", ".go", ".toml", ".php", ".vue", ".svelte", "" }.Contains(System.IO.Path.GetExtension(name).ToLowerInvariant());

    public static StudioDocument Decode(string path, byte[] bytes, FileStamp stamp, StudioMetadata? metadata = null)
    {
        if (bytes.Length > MaximumBytes) throw new IOException(TextCatalog.T("Dahili editör en fazla 512 KB UTF-8 metin açar."));
        // Any zero byte is taken as binary content.
        if (bytes.Contains((byte)0)) throw new IOException(TextCatalog.T("İkili dosya düzenlenmez. Dosya değiştirilmedi."));
        var bom = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        string text;
        // The strict decoder throws on invalid sequences, and skipping the three BOM bytes keeps
        // U+FEFF out of the text.
        try { text = new UTF8Encoding(false, true).GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0)); }
        catch (DecoderFallbackException) { throw new IOException(TextCatalog.T("Dosya geçerli UTF-8 değil. Kodlama değiştirilmedi.")); }
        // The hash covers the raw bytes, BOM included, and a single CRLF anywhere makes the whole
        // document CRLF.
        return new(path, text, Convert.ToHexString(SHA256.HashData(bytes)), stamp, bom, text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n", metadata);
    }

    public byte[] Encode(string text)
    {
        // Every line ending is normalized to LF first, so "a\r\nb\rc" becomes three LF lines, and
        // CRLF is reapplied only when the document used it.
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (NewLine == "\r\n") text = text.Replace("\n", "\r\n", StringComparison.Ordinal);
        var content = new UTF8Encoding(false, true).GetBytes(text);
        if (content.Length + (Bom ? 3 : 0) > MaximumBytes) throw new IOException(TextCatalog.T("Dahili editör en fazla 512 KB UTF-8 metin açar."));
        return Bom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(content).ToArray() : content;
    }

    /// <summary>
    /// StudioMetadata is a record, so metadata compares by value and two null values count as
    /// equal.
    /// </summary>
    public bool SameVersion(StudioDocument other) => Sha256 == other.Sha256 && Stamp == other.Stamp && Metadata == other.Metadata;

    public const int MaximumBytes = 512 * 1024;
}

public sealed record StudioSaveResult(StudioDocument Document, string BackupPath);

public sealed class StudioConflictException(StudioDocument current) : IOException(TextCatalog.Language == "tr" ? "Dosya bu düzenleme açıldığından sonra değişti. Kaydetmeden içeriğinizi inceleyebilirsiniz." : "The file changed after this editor was opened. Review your content before saving.")
{
    public StudioDocument Current { get; } = current;
}
