/*
 * Immutable records hold run settings, a run's tallies and one pending change, so an updated copy
 * comes from a with-expression.
 */
using System.Collections.Concurrent;
using RIFT.Core;
using RIFT.Security;
using RIFT.TransferEngine;
namespace RIFT.Sync;
/// <summary>
/// The default byte cap of 1073741824 is 1024×1024×1024, one GiB.
/// </summary>
public sealed record SyncExecutionOptions(bool MirrorApproved = false,bool SensitiveApproved = false,bool Automatic = false,int AutomaticChangeLimit = 100,long AutomaticByteLimit = 1073741824);
public sealed record SyncResult(int Completed,int Conflicts,int Failed,int Paused,IReadOnlyList<string> Errors);
/// <summary>
/// Completed defaults to false, so each new mutation starts pending.
/// </summary>
public sealed record SyncMutation(Guid Id,bool Remote,string Target,string Incoming,string Backup,FileStamp Expected,string Hash,long IncomingSize,string PeerIdentity,bool Completed=false);
