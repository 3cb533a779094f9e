/*
 * IOException that also carries a record Guid.
 */
namespace RIFT.VirtualDrive;
public sealed class DriveConflictException(Guid recordId,string message):IOException(message){public Guid RecordId{get;}=recordId;}
