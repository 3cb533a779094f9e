/*
 * Declares the kinds of journaled drive mutations and their states.
 */
using System.Text.Json;

namespace RIFT.VirtualDrive;

public enum DriveMutationKind
{
    Rename,
    Trash
}

public enum DriveMutationState
{
    Prepared,
    Applied,
    Conflict,
    Restoring,
    Restored
}
