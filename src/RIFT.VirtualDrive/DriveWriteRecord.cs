/*
 * Holds one pending drive write as an immutable, value-compared record; the last three paths and
 * hashes default to null.
 */
using RIFT.Core;

namespace RIFT.VirtualDrive;

/// <summary>
/// Positional properties are init-only, so a state change needs a with-expression copy; Schema
/// defaults to 1.
/// </summary>
public sealed record DriveWriteRecord(
    Guid Id,
    string Peer,
    string Root,
    string RemotePath,
    FileStamp BaseStamp,
    string BaseHash,
    DriveWriteState State,
    long Length,
    string? UploadHash = null,
    string? Incoming = null,
    string? Backup = null,
    int Schema = 1);
