/*
 * Defines an immutable record whose equality compares both the entry and its opening stamp.
 */
using System.Text.Json;
using RIFT.Core;
using System.Collections.Concurrent;
using System.Security.AccessControl;
using RIFT.Security;

namespace RIFT.VirtualDrive;

public sealed record DriveNode(RemoteEntry Entry, FileStamp OpenedStamp);
