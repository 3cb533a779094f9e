/*
 * Lists the two providers that may run a job.
 */
namespace RIFT.RemoteApps;

public enum AgentProvider
{
    /// <summary>
    /// First member, so default(AgentProvider) is Codex.
    /// </summary>
    Codex,
    Claude
}

/// <summary>
/// Delimiter bytes of the streams a remote process carries; the agent CLIs speak line-delimited JSON.
/// </summary>
public enum HostMessageType : byte
{
    AgentData = (byte)'\n'
}
