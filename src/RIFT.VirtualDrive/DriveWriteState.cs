namespace RIFT.VirtualDrive;

/// <summary>
/// Public state names for the authenticated write lifecycle. Detailed adapter
/// errors remain sanitized diagnostics, while this enum is the stable local contract.
/// </summary>
public enum DriveWriteState
{
    /// <summary>Staged file content is being prepared while the lease is being acquired.</summary>
    Preparing,
    /// <summary>Staged content has no unresolved uploaded mutation.</summary>
    Clean,
    /// <summary>The staged file was modified after the uploaded base.</summary>
    Dirty,
    /// <summary>Content and intent are being uploaded; no final publication exists yet.</summary>
    Uploading,
    /// <summary>The uploaded file was locally quarantined but intentionally not replicated.</summary>
    BackupMoved,
    /// <summary>The intended deliverable version was published by the coordinator.</summary>
    Published,
    /// <summary>A quarantined version and newer remote conflict were both preserved.</summary>
    Conflict,
    /// <summary>Upload completed and publication/finalization is in progress.</summary>
    Publishing,
    /// <summary>The lease has been released after successful or rejected terminal handling.</summary>
    Closed,
    /// <summary>Content and intent are uploaded to the incoming name; publication has not started.</summary>
    Uploaded
}
