/*
 * Persisted record of one drive change, whose schema number defaults to 1.
 */
using RIFT.Core;
namespace RIFT.VirtualDrive;
public sealed record DriveMutationRecord(Guid Id,string Peer,string Root,string Source,string Target,bool Directory,FileStamp Stamp,string? Hash,DriveMutationKind Kind,DriveMutationState State,int Schema=1);
