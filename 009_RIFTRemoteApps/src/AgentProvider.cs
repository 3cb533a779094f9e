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
